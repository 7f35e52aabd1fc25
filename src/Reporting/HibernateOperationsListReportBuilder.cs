/*
 * Builds the operations list report from the rows of the SelectOperations query for the report's
 * date range. Each row is an object array read by fixed column positions. Rows where either side
 * is a deleted card accessor are skipped unless the report includes deleted cards. The rest become
 * items whose source and destination names come from the loaded entities.
 */
using System.Collections;
using System.Collections.Generic;
using NHibernate;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.Reporting.OperationsList;
using Brarovo.Card.Hibernate.Properties;

namespace Brarovo.Card.Hibernate.Reporting
{
    /// <summary>
    /// Строитель отчетов по операциям через Hibernate.
    /// </summary>
    internal class HibernateOperationsListReportBuilder : BaseHibernateReportBuilder, IOperationsListReportBuilder
    {
        /// <summary>
        /// Column positions in each row of the SelectOperations query; they must match that query's
        /// select order.
        /// </summary>
        private const int ID = 0;

        private const int SOURCE = 1;

        private const int DESTINATION = 2;

        private const int SERVICE_ID = 3;

        private const int SERVICE_NAME = 4;

        private const int STATUS = 5;

        private const int TIME = 6;

        private const int VALUE = 7;

        private const int IS_ABORTABLE = 8;

        private const int IS_AUTOMATIC = 9;

        private const int IS_FINANCIAL = 10;

        private const int TYPE_ID = 11;

        private const int TYPE_NAME = 12;

        #region Implementation of IOperationsListReportBuilder

        public virtual void FillReport(OperationsListReport report)
        {
            IList result = null;

            // The query runs in a transaction, and the rows are converted into items after it has
            // ended.
            SessionManager.RunTransacted(session =>
            {
                var query = session.CreateQuery(Resources.SelectOperations)
                               .SetDateTime("DateFrom", report.DateFrom)
                               .SetDateTime("DateTo", report.DateTo);

                // Without a result transformer, List returns an untyped list whose rows are object
                // arrays.
                result = query.List();
            });
            AddItems(report.Items, GetItems(report, result));
        }

        protected virtual IList<OperationsListItem> GetItems(OperationsListReport report, IList requests)
        {
            var result = new List<OperationsListItem>();
            // Each row is cast to object[], so the query must select several columns.
            foreach (object[] row in requests)
            {
                // The source and destination columns hold whole Accountable entities, not ids.
                var source = HibernateUtil.GetRowItem<Accountable>(row, SOURCE);
                var destination = HibernateUtil.GetRowItem<Accountable>(row, DESTINATION);
                // A deleted card accessor on either side removes the row; when IncludeDeletedCards
                // is true, no row is filtered here.
                if (!report.IncludeDeletedCards && (HibernateUtil.IsDeletedOfType<CardAccessor>(source) || HibernateUtil.IsDeletedOfType<CardAccessor>(destination)))
                {
                    continue;
                }
                var item = new OperationsListItem
                               {
                                   Id = HibernateUtil.GetGuid(row, ID),
                                   SourceId = source.Id,
                                   IsSourceDeleted =source.IsDeleted,
                                   DestinationId = destination.Id,
                                   IsDestinationDeleted = destination.IsDeleted,
                                   ServiceId = HibernateUtil.GetGuid(row, SERVICE_ID),
                                   ServiceName = HibernateUtil.GetRowItem<string>(row, SERVICE_NAME),
                                   ServiceRequestStatus = (ServiceRequestStatus) row[STATUS],
                                   Time = HibernateUtil.GetDateTime(row, TIME),
                                   Value = HibernateUtil.GetDecimal(row, VALUE),
                                   IsAbortable = HibernateUtil.GetBool(row, IS_ABORTABLE),
                                   IsAutomatic = HibernateUtil.GetBool(row, IS_AUTOMATIC),
                                   IsFinancial = HibernateUtil.GetBool(row, IS_FINANCIAL),
                                   ServiceTypeId = HibernateUtil.GetNullableGuid(row, TYPE_ID),
                                   ServiceTypeName = HibernateUtil.GetRowItem<string>(row, TYPE_NAME),
                                   SourceName = HibernateUtil.GetName(source),
                                   DestinationName = HibernateUtil.GetName(destination),
                               };
                result.Add(item);
            }
            return result;
        }
        #endregion
    }
}
