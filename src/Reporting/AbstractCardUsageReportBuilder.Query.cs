using System.Collections.Generic;

using NHibernate;
using NHibernate.Transform;

using Brarovo.Card.Domain.Reporting.CardUsage;
using Brarovo.Card.Hibernate.Properties;

namespace Brarovo.Card.Hibernate.Reporting
{
    public abstract partial class AbstractCardUsageReportBuilder<T,TItem>
    {
        /// <summary>
        /// Key of the item a row belongs to; subclasses define which columns make it equal.
        /// </summary>
        protected abstract class ItemKey
        {
        }

        /// <summary>
        /// Runs GenericCardUsageQuery over the report's period and filters, with the subclass's extra
        /// select and grouping, and adds one item per key. Format slots: 0 filter, 1 extra select, 2
        /// extra grouping; positional parameters 0 and 1 are the period bounds.
        /// </summary>
        private void FillReport( T report, ISession session )
        {
            var filter = HibernateUtil.And( false,
                report.IncludeDeletedCards ? "" : HibernateUtil.GetDeletionStringFilter( "card", false ),
                HibernateUtil.GetFilter( report.CardTypesFilter, "ag.Id" ),
                HibernateUtil.GetFilter( report.ServicesFilter, "s.Id" ),
                HibernateUtil.GetFilter( report.OrganizationsFilter, "ca.Id" ) );
            var result = session.CreateSQLQuery( string.Format( Resources.GenericCardUsageQuery, filter, GetAdditionalSelect(), GetAdditionalGrouping() ) )
                .SetDateTime( 0, report.DateFrom )
                .SetDateTime( 1, report.DateTo )
                .SetResultTransformer( new AliasToEntityMapResultTransformer() )
                .List();
            var items = new Dictionary<ItemKey, TItem>();
            ProcessResult( result, items );
            foreach ( var item in items.Values )
            {
                report.Items.Add( item );
            }
        }
    }
}
