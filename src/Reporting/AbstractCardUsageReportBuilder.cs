/*
 * Base for card usage report builders. It runs the report inside ExecuteReport's transaction and
 * gives subclasses helpers that copy card, group, service and counteragent fields from an
 * alias-keyed result row into an item and add up the item's values. The row keys are the Param
 * constants.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using NHibernate;

using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.Reporting.CardUsage;
using Brarovo.Card.Hibernate.Properties;

namespace Brarovo.Card.Hibernate.Reporting
{
    public abstract partial class AbstractCardUsageReportBuilder<T,TItem> : BaseHibernateReportBuilder where T : AbstractCardUsageReport<TItem> where TItem : AbstractCardUsageItem
    {
        protected abstract void ProcessResult( IList result, IDictionary<ItemKey, TItem> items );
        protected abstract string GetAdditionalSelect();
        protected abstract string GetAdditionalGrouping();

        protected const string CardExternalIdParam = "CardExternalId";
        protected const string CardNumberParam = "CardNumber";
        protected const string ActivityParam = "Activity";
        protected const string GroupIdParam = "GroupId";        
        protected const string GroupNameParam = "GroupName";
        protected const string ServiceNameParam = "ServiceName";
        protected const string CounteragentNameParam = "CounteragentName";
        protected const string IsCardDeletedParam = "IsCardDeleted";
        protected const string CardIdParam = "CardId";
        protected const string ServiceIdParam = "ServiceId";
        protected const string CounteragentIdParam = "CounteragentId";
        protected const string ValueParam = "Value";

        /// <summary>
        /// Delegates to the overload that takes a session, which then runs inside the transaction
        /// opened by ExecuteReport.
        /// </summary>
        public virtual void FillReport( T report )
        {
            Action<ISession> action = session => FillReport( report, session );
            ExecuteReport( action );
        }

        /// <summary>
        /// Null Id columns become Guid.Empty through GetGuid. The Activity value is unboxed
        /// directly to the enum, so a null there throws instead of defaulting.
        /// </summary>
        protected TItem FillItem( TItem item, IDictionary row )
        {
            item.CardId = GetGuid( row, CardIdParam );
            item.CardExternalId = HibernateUtil.GetRowItem<string>( row, CardExternalIdParam );
            item.CardNumber = HibernateUtil.GetRowItem<string>( row, CardNumberParam );
            item.CardActivityStatus = (ActivityStatus)row[ActivityParam];
            item.CardGroupId = GetGuid( row, GroupIdParam );
            item.CardGroupName = HibernateUtil.GetRowItem<string>( row, GroupNameParam );
            item.ServiceId = GetGuid( row, ServiceIdParam );
            item.ServiceName = HibernateUtil.GetRowItem<string>( row, ServiceNameParam );
            item.CounteragentId = GetGuid( row, CounteragentIdParam );
            item.CounteragentName = HibernateUtil.GetRowItem<string>( row, CounteragentNameParam );
            item.IsCardDeleted = HibernateUtil.GetBool( row, IsCardDeletedParam );
            return item;
        }

        /// <summary>
        /// Adds to the running total instead of replacing it, so several rows for the same item
        /// sum; for example, values 10 and 2.5 give 12.5.
        /// </summary>
        protected void UpdateValue( TItem item, IDictionary row )
        {
            item.TotalValue += HibernateUtil.GetDecimal( row, ValueParam );
        }

        /// <summary>
        /// A value that is present must already be a Guid; otherwise the cast throws
        /// InvalidCastException.
        /// </summary>
        protected static System.Guid GetGuid( IDictionary row, string code )
        {
            return (System.Guid) ( row[code] ?? System.Guid.Empty );
        }
    }
}
