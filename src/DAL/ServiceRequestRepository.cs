/*
 * Data access for service requests, the operation feed of accessors. The main query returns an
 * accessor's most recent active top-level requests, either as source or destination, and the
 * single-item method is just that query called with a limit of one. Other methods fetch requests
 * in a time range, the direct children of a request, or one request by its client-side id. Most
 * criteria queries use DistinctRootEntityResultTransformer so that each entity appears only once.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.DAL;
using Brarovo.Card.Domain.Exceptions;

namespace Brarovo.Card.Hibernate.DAL
{
    public class ServiceRequestRepository : Repository<ServiceRequest>, IServiceRequestRepository
    {
        public ServiceRequestRepository(HibernateSessionManager sessionManager)
            : base(sessionManager)
        { }

        /// <summary>
        /// number caps the result size and must be positive. includeNotAbortable set to false
        /// restricts the result to requests marked abortable.
        /// </summary>
        public IList<ServiceRequest> GetLastActiveByAccessor(Accessor accessor, bool includeNotAbortable, int number)
        {
            if (accessor == null) { throw new ArgumentNullException("accessor"); }
            
            if (number <= 0)
            {
                throw new BusinessProcessException("Requested number of operations should be greater than 0",
                                                   "Запрашиваемое количество операций должно быть больше 0");
            }
            IList<ServiceRequest> result = null;
            RunSafeTransacted(session =>
            {
                var query = session
                    .CreateCriteria(typeof(ServiceRequest))
                    .Add(Restrictions.Or(
                        Restrictions.Eq("Destination", accessor),
                        Restrictions.Eq("Source", accessor)))
                    .Add(Restrictions.IsNull("ParentRequest"))
                    .Add(Restrictions.Eq("Status", ServiceRequestStatus.Active))
                    .AddOrder(Order.Desc("Time"))
                    .AddOrder(Order.Desc("OrderIndex"))
                    .SetMaxResults(number);
                // Adding a restriction after SetMaxResults is fine, because the criteria are only
                // run by List below.
                if (!includeNotAbortable)
                {
                    query.Add(Restrictions.Eq("IsAbortable", true));
                }
                result = query.List<ServiceRequest>();
            }, "Can't get service requests by accessor {0}", "Невозможно пеолучить ленту операций для карты {0}", accessor);

            return result ?? new List<ServiceRequest>();
        }

        /// <summary>
        /// Calls the main query with includeNotAbortable false and a limit of 1, so it returns the
        /// newest active abortable top-level request, or null if there is none.
        /// </summary>
        public ServiceRequest GetLastActiveAbortableByAccessor(Accessor accessor)
        {
            var result = GetLastActiveByAccessor(accessor, false, 1);
            if (result != null && result.Count > 0)
                return result[0];
            return null;
        }
        
		public virtual ICollection<ServiceRequest> GetByPeriod(DateTime periodStart, DateTime periodEnd)
		{
			ICollection<ServiceRequest> result = null;

			RunSafeTransacted(
				session =>
					{
						// Between includes both periodStart and periodEnd. This method returns
						// null, not an empty list, if the delegate never assigns result.
						result = session.CreateCriteria(typeof (ServiceRequest))
                                        .Add(Restrictions.Between("Time", periodStart, periodEnd))
                                        .SetResultTransformer(new DistinctRootEntityResultTransformer()).List<ServiceRequest>();
                    }, "Can't get service requests by period {0} - {1}", "Невозможно получить ленту операций за период {0} - {1}", periodStart, periodEnd);

			return result;
		}

        public ICollection<ServiceRequest> GetChildRequests(ServiceRequest request)
        {
            ICollection<ServiceRequest> result = null;
            RunSafeTransacted(session =>
            {
                // Matches only direct children whose ParentRequest is this request; grandchildren
                // are not included.
                result = session.CreateCriteria(typeof(ServiceRequest)).Add(
                    Restrictions.Eq("ParentRequest", request)).SetResultTransformer(
                    new DistinctRootEntityResultTransformer()).List<ServiceRequest>();
            }, "Can't get children for request {0}", "Невозможно получить связанные операции для {0}", request);

            return result ?? new List<ServiceRequest>();
        }

        public ServiceRequest GetByClientRequestId(Guid clientRequestId)
        {
            ServiceRequest result = null;
            RunSafeTransacted(session =>
            {
                result = session.CreateCriteria(typeof(ServiceRequest)).Add(
                    Restrictions.Eq("ClientRequestId", clientRequestId)).SetResultTransformer(
                    new DistinctRootEntityResultTransformer()).UniqueResult<ServiceRequest>();
            }, "Can't get  request by id {0}", null, clientRequestId);
            // After the lookup, the result, which is null when no request matches, goes to
            // ValidateEntityFound with a not-found message naming the id.
            ValidateEntityFound(result, "Request with id {0} not found.", null, clientRequestId);
            return result;
        }
    }
}
