/*
 * Aggregates card usage into one item per card, service and counteragent triple, adding a usage
 * count column to the base query. ProcessResult receives rows as dictionaries keyed by column
 * alias. It merges rows that share a key into the item already in the shared dictionary. The first
 * row for a key builds the item through FillItem, and every row, the first included, goes through
 * UpdateValue and adds its UsagesNum.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Brarovo.Card.Domain.Reporting.CardUsage;
using Brarovo.Card.Hibernate;

namespace Brarovo.Card.Hibernate.Reporting
{
    public class HibernateCardUsageReportBuilder : AbstractCardUsageReportBuilder<CardUsageReport, CardUsageReportItem>, ICardUsageReportBuilder
    {
        private const string UsagesNumParam = "UsagesNum";

        /// <summary>
        /// Rows with an equal CardUsageItemKey accumulate into a single item, so several rows for
        /// one card, service and counteragent sum their UsagesNum values; for example, rows with
        /// counts 2 and 5 give 7.
        /// </summary>
        protected override void ProcessResult(IList result, IDictionary<ItemKey, CardUsageReportItem> items)
        {
            foreach (IDictionary row in result)
            {
                var cardId = GetGuid(row, CardIdParam);
                var serviceId = GetGuid(row, ServiceIdParam);
                var counteragentId = GetGuid(row, CounteragentIdParam);

                var key = new CardUsageItemKey(cardId, serviceId, counteragentId);
                CardUsageReportItem item;
                if (items.ContainsKey(key))
                {
                    item = items[key];
                }
                else
                {
                    // Only the first row for a key populates the descriptive fields, so values in
                    // later rows with the same key are ignored apart from what UpdateValue and the
                    // count addition use.
                    item = FillItem(new CardUsageReportItem(), row);
                    items.Add(key, item);
                }
                UpdateValue(item, row);
                item.UsagesNum += (int)row[UsagesNumParam];
            }
        }

        protected override string GetAdditionalSelect()
        {
            // Adds the usage count column that ProcessResult reads under the name UsagesNum; the
            // alias must match UsagesNumParam.
            return ",count(distinct r.Id) 'UsagesNum'";
        }

        /// <summary>
        /// No extra GROUP BY columns are needed, because the only added select column is an
        /// aggregate.
        /// </summary>
        protected override string GetAdditionalGrouping()
        {
            return string.Empty;
        }

        private class CardUsageItemKey : ItemKey
        {
            private Guid CardId { get; set; }

            private Guid ServiceId { get; set; }

            private Guid CounteragentId { get; set; }

            public CardUsageItemKey(Guid cardId, Guid serviceId, Guid counteragentId)
            {
                CardId = cardId;
                ServiceId = serviceId;
                CounteragentId = counteragentId;
            }

            /// <summary>
            /// A weighted sum of the three part hashes: if GetHash gave 1, 2 and 3, the result
            /// would be 1 + 20 + 300 = 321. Different keys can collide, and Equals then decides; in
            /// an unchecked context large sums wrap instead of throwing.
            /// </summary>
            public override int GetHashCode()
            {
                return HibernateUtil.GetHash(CardId) +
                    10 * HibernateUtil.GetHash(ServiceId) +
                    100 * HibernateUtil.GetHash(CounteragentId);
            }

            /// <summary>
            /// The type test makes keys of other ItemKey subclasses never equal to this one, even
            /// when their values match.
            /// </summary>
            public override bool Equals(object obj)
            {
                if(obj == null || (!(obj is CardUsageItemKey)))
                {
                    return false;
                }
                var otherObject = (CardUsageItemKey)obj;
                return
                    HibernateUtil.ObjectsNullOrEqual(CardId, otherObject.CardId) &&
                    HibernateUtil.ObjectsNullOrEqual(ServiceId, otherObject.ServiceId) &&
                    HibernateUtil.ObjectsNullOrEqual(CounteragentId, otherObject.CounteragentId);
            }
        }
    }
}
