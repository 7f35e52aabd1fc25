/*
 * Reads ExternalServiceRequest records, either by status or by their service request id. Status
 * reads can be capped in size and can exclude given ids. Every status-based overload goes through
 * GetRequests, which orders by ProcessingTime ascending, so a size cap keeps the requests with the
 * earliest ProcessingTime. The not-processed shortcuts fix the status to NotProcessed and log at
 * debug level.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using log4net;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;

using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.DAL;

namespace Brarovo.Card.Hibernate.DAL
{
    public class ExternalServiceRequestRepository : Repository<ExternalServiceRequest>,
                                                    IExternalServiceRequestRepository
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ExternalServiceRequestRepository));

        public ExternalServiceRequestRepository(HibernateSessionManager sessionManager) : base(sessionManager) { }

        public IList<ExternalServiceRequest> GetNotProcessedRequests()
        {
            log.Debug("Not processed ExternalServiceRequests requested.");
            return GetRequestsByStatuses(new[]{ExternalServiceRequestStatus.NotProcessed});
        }

        public IList<ExternalServiceRequest> GetNotProcessedRequests(int maxSize, ICollection<Guid> idsToSkip)
        {
            log.DebugFormat("Not processed ExternalServiceRequests requested with maxSize = {0}.", maxSize);
            return GetRequests(new[]{ExternalServiceRequestStatus.NotProcessed}, idsToSkip, maxSize);
        }

        public IList<ExternalServiceRequest> GetRequestsByStatuses(ICollection<ExternalServiceRequestStatus> statuses)
        {
            // Applies no cap and skips no ids, so every request in the given statuses is returned.
            return GetRequests(statuses, null, null);
        }

        public virtual IList<ExternalServiceRequest> GetRequestsByStatuses(ICollection<ExternalServiceRequestStatus> statuses, int maxSize, ICollection<Guid> idsToSkip)
        {
            return GetRequests(statuses, idsToSkip, maxSize);
        }
        
        public virtual ExternalServiceRequest GetByRequestId(Guid requestId)
        {
            ExternalServiceRequest request = null;

            RunSafeTransacted(session =>
            {
                // Matches ServiceRequestId rather than the entity Id and applies no deletion
                // filter. If more than one request matches, UniqueResult throws
                // NonUniqueResultException.
                request = session.CreateCriteria(typeof (ExternalServiceRequest))
                    .Add(Restrictions.Eq("ServiceRequestId", requestId))
                    .UniqueResult<ExternalServiceRequest>();
            }, "Cannot find ExternalServiceRequest by request id {0}", null, requestId);
            return request;
        }

        protected virtual IList<ExternalServiceRequest> GetRequests(ICollection<ExternalServiceRequestStatus> statuses, ICollection<Guid> idsToSkip, int? maxSize)
        {
            IList<ExternalServiceRequest> result = null;
            RunSafeTransacted(session =>
            {
                // statuses must not be null, because ToArray is called on it.
                var criteria = session.CreateCriteria(typeof(ExternalServiceRequest))
                    .Add(Restrictions.In("Status", statuses.ToArray()))
                    .AddOrder(Order.Asc("ProcessingTime"));

                // With the ascending order above, a cap of 10 returns the 10 requests with the
                // earliest ProcessingTime.
                if(maxSize != null)
                    criteria.SetMaxResults(maxSize.Value);

                // The exclusion is a raw SQL fragment, so Id here names the table column. It is
                // added only when the collection is non-empty.
                if(idsToSkip != null && idsToSkip.Count > 0)
                    criteria.Add(Expression.Sql("Id not in " + HibernateUtil.GetFilterString(idsToSkip)));
                // result is assigned only here, so it is still null if the lambda does not reach
                // this line.
                result = criteria.List<ExternalServiceRequest>();
            }, "Can't get not processed entities of type ExternalServiceRequests.", "Невозможно получить внешние запросы.");
            return result;
        }
    }
}
