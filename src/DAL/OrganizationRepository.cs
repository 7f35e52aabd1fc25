/*
 * Adds organization-specific queries to the generic repository. Each method runs its query through
 * RunSafeTransacted with an English and a Russian message and the organization as format argument.
 * The result is captured in a local, which keeps its initial null or false whenever the delegate
 * does not assign it.
 */
using System.Collections;
using System.Collections.Generic;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.DAL;
using Brarovo.Card.Hibernate.Properties;

namespace Brarovo.Card.Hibernate.DAL
{
	public class OrganizationRepository : Repository<Organization>, IOrganizationRepository
	{
		public OrganizationRepository(HibernateSessionManager sessionManager) : base(sessionManager) { }

		public virtual IList<string> GetActiveOperationsRelated(Organization organization)
		{
			IList<string> result = null;

			RunSafeTransacted(session =>
			{
				// The HQL comes from a resource template filled with the two collection names, and
				// the organization is bound through the Participant parameter.
				IQuery query = session.CreateQuery(string.Format(Resources.SelectServicesByStrategiesParticipants, "DestinationOrganizations", "SourceOrganizations"));
				query.SetEntity("Participant", organization);
				result = query.List<string>();
			}, "Can't get services for organization {0}", "Невозможно получить операции для организации {0}.", organization);

			return result;
		}

		public IList<string> GetActiveClientsRelated(Organization organization)
		{
			IList<string> result = null;

			RunSafeTransacted(session =>
			{
				// Only non-deleted clients of this organization, projected to their names.
				result = session.CreateCriteria(typeof(Client))
									   .Add(GetDeletionCriterion(false))
									   .Add(Restrictions.Eq("Organization", organization))
									   .SetProjection(Projections.Property("Name"))
									   .List<string>();
			}, "Can't get clients for organization {0}", "Невозможно получить клиентов для организации {0}.", organization);
			
			return result;
		}

		public bool IsInActiveScheduledTasks(Organization organization)
		{
			bool result = false;
			// Delegates to the shared check in ScheduledTaskRepository, naming Organization as the
			// property to match.
			RunSafeTransacted(session =>
			                  result = ScheduledTaskRepository.IsInActiveScheduledTasks(session,organization,"Organization"),
			"Can't count scheduled tasks for organization {0}", "Невозможно получить количество расписаний для организации {0}.", organization);			
			return result;
		}

		public override IList<Organization> GetAllLight()
		{
			IList rows = null;
			// Loads only the id, name and external id, so each row is an object array in that
			// projection order.
			RunSafeTransacted(session =>
				rows = session.CreateCriteria(typeof (Organization), "org")
					.Add(HibernateUtil.GetDeletionCriterion("org", false))
					.SetProjection(Projections.ProjectionList()
						.Add(Projections.Property("org.Id"))
						.Add(Projections.Property("org.Name"))
						.Add(Projections.Property("org.ExternalId"))
						).List(), "Cannot load all organizations", "Невозможно получить список всех организаций");
			var result = new List<Organization>();
			if (rows == null)
			{
				return result;
			}
			foreach (object[] row in rows)
			{
				// Builds detached Organization objects holding just these three values; every
				// other property keeps its default.
				var org = new Organization
				{
					Id = HibernateUtil.GetGuid(row, 0),
					Name = HibernateUtil.GetRowItem<string>(row, 1),
					ExternalId = HibernateUtil.GetRowItem<string>(row, 2)
				};
				result.Add(org);
			}
			return result;
		}
	}
}
