/*
 * Loads the successful external service requests whose processing time falls in the report's
 * range, newest first, and turns each into a report item with readable names. The query and every
 * name lookup run inside one transaction, all filling a single id-to-name dictionary. After the
 * transaction, the requests and names are mapped to items and added to the report.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.BO.DB;
using Brarovo.Card.Domain.Reporting.ExternalRequests;
using Brarovo.Card.Hibernate.Properties;

namespace Brarovo.Card.Hibernate.Reporting
{
    /// <summary>
    /// Строитель отчетов по межинстанционным вызовам через Hibernate.
    /// </summary>
    public class HibernateExternalRequestsReportBuilder : BaseHibernateReportBuilder, IExternalRequestsReportBuilder
    {        
        #region Implementation of IExternalRequestsReportBuilder

        public void FillReport(ExternalRequestsReport report)
        {
            var names = new Dictionary<Guid, string>();
            // Assigned inside the transaction lambda and read after it returns.
            IList<ExternalServiceRequest> requests = null;

            SessionManager.RunTransacted(session =>
            {
                var criteria = session.CreateCriteria(typeof (ExternalServiceRequest))
                    .Add(Restrictions.Eq("Status", ExternalServiceRequestStatus.Success))
                    .Add(Restrictions.Between("ProcessingTime", report.DateFrom, report.DateTo))
                    .AddOrder(Order.Desc("ProcessingTime"));

                requests = criteria.List<ExternalServiceRequest>();

                // Source and destination ids are checked against both card accessors and
                // organizations, so whichever entity holds an id supplies its name.
                LoadNames<CardAccessor>(session, requests, names, "Number", r => new Guid?[] {r.SourceId, r.DestinationId});
                LoadNames<Organization>(session, requests, names, "Name", r => new Guid?[] { r.SourceId, r.DestinationId });
                LoadNames<RegisteredServer>(session, requests, names, "InstanceName", r => new Guid?[] { r.ExternalServerId });
                LoadNames<Service>(session, requests, names, "Name", r => new Guid?[] { r.ServiceId });
            });
            // Mapping runs outside the transaction and uses only the already loaded requests and
            // names.
            AddItems(report.Items, GetItems(requests, names));
        }

        /// <summary>
        /// Builds one item per request, in query order; each id's name is resolved against the
        /// shared dictionary by HibernateUtil.GetName.
        /// </summary>
        protected virtual IList<ExternalRequestItem> GetItems(IList<ExternalServiceRequest> requests,
                                                              IDictionary<Guid, string> dict)
        {
            var result = new List<ExternalRequestItem>();
            foreach (var request in requests)
            {
                var item = new ExternalRequestItem
                {
                    Id = request.Id,
                    SourceId = request.SourceId,
                    SourceName = HibernateUtil.GetName(request.SourceId, dict),
                    DestinationId = request.DestinationId,
                    DestinationName = HibernateUtil.GetName(request.DestinationId, dict),
                    InstanceId = request.ExternalServerId,
                    InstanceName = HibernateUtil.GetName(request.ExternalServerId, dict),
                    ServiceId = request.ServiceId,
                    ServiceName = HibernateUtil.GetName(request.ServiceId, dict),
                    ServiceRequestStatus = request.ServiceRequestStatus,
                    Status = request.Status,
                    ProcessingTime = request.ProcessingTime,
                    Value = request.Value,
                };
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Passes the call to HibernateUtil.LoadNames with the session manager's MaxBlockSize;
        /// being virtual, a subclass can change how names for entity type T are loaded.
        /// </summary>
        protected virtual void LoadNames<T>(ISession session, IList<ExternalServiceRequest> requests, 
            Dictionary<Guid, string> result, string nameProperty,
            Func<ExternalServiceRequest, ICollection<Guid?>> func)
            where T : class, IEntity
        {
            HibernateUtil.LoadNames<T, ExternalServiceRequest>(nameProperty, requests, func, session, SessionManager.MaxBlockSize, result);
        }
        #endregion
    }
}
