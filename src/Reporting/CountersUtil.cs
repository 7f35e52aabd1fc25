/*
 * Picks the effective value of a counter read from a query row, falling back to its default once
 * it has expired.
 */
using System;

namespace Brarovo.Card.Hibernate.Reporting
{
    class CountersUtil
    {
        internal static decimal GetValidatedValue(object[] row, int defaultValueIndex, int currentValueIndex, int expireDateIndex, int isActiveIndex)
        {
            var defaultValue = HibernateUtil.GetDecimal(row, defaultValueIndex);
            var currentValue = HibernateUtil.GetDecimal(row, currentValueIndex);
            var expireDate = HibernateUtil.GetNullableDateTime(row, expireDateIndex);
            var isActive = HibernateUtil.GetNullableBool(row, isActiveIndex);

            return GetValidatedValue(defaultValue, currentValue, expireDate, isActive);
        }

        private static decimal GetValidatedValue(decimal defaultValue, decimal currentValue, DateTime? expireDate, bool? isActive)
        {
            // The default replaces the current value only when the counter is active, differs from
            // its default, and has an expiry date that is past by local time. For example, default
            // 0, current 50 and expired yesterday gives 0. A null flag or date keeps the current
            // value.
            if (isActive.HasValue && isActive.Value && 
                defaultValue != currentValue &&
                expireDate.HasValue)
            {
                if (DateTime.Now.CompareTo(expireDate.Value) > 0)
                {
                    return defaultValue;
                }
            }
            return currentValue;
        }
    }
}
