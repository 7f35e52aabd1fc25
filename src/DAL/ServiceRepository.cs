/*
 * Data access for services: lookup by an external mapping id, in-memory filtering of all services
 * by participant rules, and queries that list what still depends on a service. The dependency
 * queries each take an HQL template from Resources, fill in the column and entity to select, bind
 * the service id to the "Service" parameter and, for most targets, run two template variants and
 * merge both results into one list. Each query method runs inside RunSafeTransacted and writes
 * into a local captured by the delegate, which the method then returns. The scheduled-task check
 * reuses the static helper from ScheduledTaskRepository inside this repository's session.
 */
using System.Collections;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;

using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.BO.DB;
using Brarovo.Card.Domain.DAL;
using Brarovo.Card.Hibernate.Properties;

namespace Brarovo.Card.Hibernate.DAL
{
	public class ServiceRepository : Repository<Service>, IServiceRepository
	{
		#region Constructors

		public ServiceRepository(HibernateSessionManager sessionManager)
			: base(sessionManager)
		{ }

		#endregion

		/// <summary>
		/// Joins the service's ExternalMapping collection and matches the value against the
		/// positional parameter, skipping rows whose IsDeleted is 1. UniqueResult yields null when
		/// nothing matches, and NHibernate raises an error if more than one service matches.
		/// </summary>
		public Service GetUniqueFromMapping(string mappedId)
		{
			Service service = null;

			RunSafeTransacted(session =>
            {
                Log.DebugFormat("Trying to get service by mapped id {0}", mappedId);
                service = session
                    .CreateQuery("select s from Service s join s.ExternalMapping mapping where mapping = ? and IsDeleted <> 1")
                    .SetString(0, mappedId).UniqueResult<Service>();
                Log.DebugFormat("Service found {0}", service);
            }, "Can't get service by external mapping id {0} in new session.", null, mappedId);

	        return service;
        }

		/// <summary>
		/// Loads every service through GetAll and keeps those whose IsAcceptableParticipants
		/// accepts the pair. The filtering happens in memory, not in the query, and RunSafe runs it
		/// without a transaction.
		/// </summary>
		public ICollection<Service> GetAcceptableServices(Accountable participant1, Accountable participant2)
		{
			var result = new List<Service>();

			RunSafe(
                () =>
                {
                    var services = GetAll();
                    // With no services at all the method returns the empty list created above.
                    if (services == null || services.Count == 0) { return; }

                    foreach (var service in services)
                    {
                        if (service.IsAcceptableParticipants(participant1, participant2))
                        {
                            result.Add(service);
                        }
                    }
                },
                "Can't get services for participant {0} and {1}.", null, participant1, participant2);

			return result;
		}

        /// <summary>
        /// Same in-memory filtering as the overload above, but the first participant is an accessor
        /// group, so the group overload of IsAcceptableParticipants is called.
        /// </summary>
        public ICollection<Service> GetAcceptableServices(AccessorGroup accessorGroup, Accountable participant)
        {
            var result = new List<Service>();

            RunSafe(
                () =>
                {
                    var services = GetAll();
                    if (services == null || services.Count == 0) { return; }

                    foreach (var service in services)
                    {
                        if (service.IsAcceptableParticipants(accessorGroup, participant))
                        {
                            result.Add(service);
                        }
                    }
                },
                "Can't get services for accessor group {0} and counteragent {1}.", null, accessorGroup, participant);

            return result;
        }

	    /// <summary>
	    /// Returns ExternalId values of CardAccessor entities tied to the service through counters.
	    /// The first query goes through accountable counters and the second through account
	    /// counters, and AddNewElements merges both results into one list.
	    /// </summary>
	    public IList<string> GetActiveCardsRelated(Service service)
	    {
	        var result = new List<string>();
	        RunSafeTransacted(session =>
	        {
	            var query = session.CreateQuery(string.Format(Resources.SelectAccountablesByAccountableCountersServices, "ExternalId", "CardAccessor"))
	                .SetGuid("Service", service.Id);
	            IList<string> cardExternalIds = query.List<string>();
                AddNewElements(result, cardExternalIds);
	            
	            // The same reused query variable now runs the account-counters template with
	            // identical arguments.
	            query = session.CreateQuery(string.Format(Resources.SelectAccountablesByAccountCountersServices, "ExternalId", "CardAccessor"))
	               .SetGuid("Service", service.Id);
	                cardExternalIds = query.List<string>();
	                AddNewElements(result, cardExternalIds);

	        }, "Can't get cards for services {0}", "Невозможно получить карты для операции {0}.", service);

	        return result;
	    }

	    /// <summary>
	    /// Same two-query pattern as the card method, but it selects Name from Organization.
	    /// </summary>
	    public IList<string> GetActiveOrganizationsRelated(Service service)
	    {
	        var result = new List<string>();
	        RunSafeTransacted(session =>
	        {
	            var query = session.CreateQuery(string.Format(Resources.SelectAccountablesByAccountableCountersServices, "Name", "Organization"))
	                .SetGuid("Service", service.Id);
	            IList<string> organizationNames = query.List<string>();
	            AddNewElements(result, organizationNames);

	            query = session.CreateQuery(string.Format(Resources.SelectAccountablesByAccountCountersServices, "Name", "Organization"))
	               .SetGuid("Service", service.Id);
	            organizationNames = query.List<string>();
	            AddNewElements(result, organizationNames);

	        }, "Can't get organizations for services {0}", "Невозможно получить организации для операции {0}.", service);

	        return result;
	    }

        /// <summary>
        /// Only one template is run here, and its list is returned directly. If the delegate never
        /// assigns result, the method returns null, whereas the neighbouring methods return an
        /// empty list.
        /// </summary>
        public IList<string> GetActiveAccountTypesRelated(Service service)
        {
            IList<string> result = null;
            RunSafeTransacted(session =>
            {
                var query = session.CreateQuery(Resources.SelectAccountTypesByCountersServices)
                    .SetGuid("Service", service.Id);
                result = query.List<string>();

            }, "Can't get organizations for services {0}", "Невозможно получить типы счетов для операции {0}.", service);

            return result;
        }

        /// <summary>
        /// These templates already name what they select, so no string.Format is applied; the two
        /// lists are merged through AddNewElements as above.
        /// </summary>
        public IList<string> GetActiveAccessorGroupsRelated(Service service)
        {
            var result = new List<string>();
            RunSafeTransacted(session =>
            {
                var query = session.CreateQuery(Resources.SelectAccessorGroupsByAccountableCountersServices)
                    .SetGuid("Service", service.Id);
                IList<string> groupNames = query.List<string>();
                AddNewElements(result, groupNames);

                query = session.CreateQuery(Resources.SelectAccessorGroupsByAccountCountersServices)
                   .SetGuid("Service", service.Id);
                groupNames = query.List<string>();
                AddNewElements(result, groupNames);

            }, "Can't get organizations for services {0}", "Невозможно получить типы карт для операции {0}.", service);

            return result;
        }

	    /// <summary>
	    /// Passes "Service" as the association name, so the helper filters on t.Service.Id with the
	    /// ServiceId parameter.
	    /// </summary>
	    public bool IsInActiveScheduledTasks(Service service)
	    {
	        var result = false;
	        RunSafeTransacted(session =>
	        {
	            result = ScheduledTaskRepository.IsInActiveScheduledTasks(session, service, "Service");
	        }, "Can't count scheduled tasks for service {0}", "Невозможно получить количество расписаний для операции {0}.", service);

	        return result;
	    }

	    /// <summary>
	    /// A projection of Id, Name and ExternalId avoids loading full entities; the deletion
	    /// criterion uses alias "s", matching the criteria alias.
	    /// </summary>
	    public override IList<Service> GetAllLight()
	    {
	        var result = new List<Service>();

	        IList rows = null;
	        RunSafeTransacted(session =>
	        {
                rows = session.CreateCriteria(typeof(Service), "s")
                    .Add(HibernateUtil.GetDeletionCriterion("s", bypassFilter: false))
                    .SetProjection(Projections.ProjectionList()
                                       .Add(Projections.Property("s.Id"))
                                       .Add(Projections.Property("s.Name"))
                                       .Add(Projections.Property("s.ExternalId")))
                                .List();
            }, "Cannot load all services", "Невозможно получить список всех операций");
	        if (rows == null) return result;

	        // Row positions follow the projection order: 0 Id, 1 Name, 2 ExternalId.
	        foreach (object[] row in rows)
	        {
	            var service = new Service
	            {
	                Id = HibernateUtil.GetGuid(row, 0),
                    Name = HibernateUtil.GetRowItem<string>(row, 1),
	                ExternalId = HibernateUtil.GetRowItem<string>(row, 2)
	            };
	            result.Add(service);
	        }
	        return result;
	    }
    }
}
