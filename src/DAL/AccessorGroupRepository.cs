/*
 * Answers questions about accessor groups: which operations and cards refer to a group, whether
 * scheduled tasks use it, lookup by name, and a light listing of id and name. Each public method
 * declares a local result and assigns it inside a lambda. The lambda goes to the base
 * RunSafeTransacted helper along with an English log message, a Russian user-facing message and
 * the format arguments. The method returns the local once the helper is done. Queries that filter
 * on deletion add the base class's not-deleted criterion. GetAllLight overrides the base listing
 * and builds partly filled AccessorGroup objects from projected rows rather than loading mapped
 * entities.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.DAL;
using Brarovo.Card.Domain.BO.DB;
using NHibernate;
using NHibernate.Criterion;

namespace Brarovo.Card.Hibernate.DAL
{
    public class AccessorGroupRepository : Repository<AccessorGroup>, IAccessorGroupRepository
    {
        public AccessorGroupRepository(HibernateSessionManager sessionManager)
            : base(sessionManager)
        {
        }

        /// <summary>
        /// Fills the resource query template with the two collection property names
        /// DestinationAccessorGroups and SourceAccessorGroups, binds the group to the Participant
        /// parameter, and returns the strings the query yields.
        /// </summary>
        public virtual IList<string> GetActiveOperationsRelated(AccessorGroup group)
        {
            IList<string> result = null;
            RunSafeTransacted(session =>
                {
                    var query = session.CreateQuery(string.Format(Properties.Resources.SelectServicesByStrategiesParticipants, "DestinationAccessorGroups", "SourceAccessorGroups"));
                    query.SetEntity("Participant", group);
                    result = query.List<string>();
                }, "Can't get services for accessor group {0}", "Невозможно получить операции для типа карт {0}.", group);
            return result;
        }

        /// <summary>
        /// Returns the ExternalId of each non-deleted CardAccessor whose Group is the given group;
        /// the projection fetches only that column, not whole card objects.
        /// </summary>
        public IList<string> GetActiveCardsRelated(AccessorGroup group)
        {
            IList<string> result = null;
            RunSafeTransacted(
                session =>
                result = session.CreateCriteria(typeof(Domain.BO.CardAccessor))
                    .Add(GetDeletionCriterion(deleted: false))
                    .Add(Restrictions.Eq("Group", group))
                    .SetProjection(Projections.Property("ExternalId"))
                    .List<string>(), "Can't get cards for accessor group {0}", 
                    "Невозможно получить карты для типа карт {0}.", group);
            return result;
        }

        /// <summary>
        /// Delegates to the static helper on ScheduledTaskRepository within this repository's
        /// session, naming Group as the property that links a task to the group.
        /// </summary>
        public bool IsInActiveScheduledTasks(AccessorGroup group)
        {
            bool result = false;
            RunSafeTransacted(session => result = ScheduledTaskRepository.IsInActiveScheduledTasks(session, group, "Group"), "Can't count scheduled tasks for group {0}",
                "Невозможно получить количество расписаний для типа карт {0}.", group);
            return result;
        }

        public IList<AccessorGroup> GetByNames(ICollection<string> names)
        {
            IList<AccessorGroup> result = new List<AccessorGroup>();

            // Empty input returns the empty list at once, so no session is opened and no query
            // with an empty IN list is built.
            if (names.Count == 0)
            {
                return result;
            }

            // Replaces the pre-made empty list with the query result; names that match no
            // non-deleted group give no entry, so the result can be shorter than the input.
            RunSafeTransacted(session => result = session.CreateCriteria(typeof (AccessorGroup))
                .Add(GetDeletionCriterion(deleted: false))
                .Add(Restrictions.In("Name", names.ToArray()))
                .List<AccessorGroup>(), "Cannot load all accessor groups by names", "Невозможно получить список типов карт по их именам");
            return result;
        }

        /// <summary>
        /// Возвращает все активные группы аксессоров в состоянии, актуальном для истории пластиков.
        /// </summary>
        /// <returns>Активные группы аксессоров</returns>
        public override IList<AccessorGroup> GetAllLight()
        {
            IList rows = null;

            // Projects only Id and Name under the alias gr, so each row is a two-item object array
            // rather than a mapped entity; the deletion criterion gets the same alias.
            RunSafeTransacted(session => rows = session.CreateCriteria(typeof(AccessorGroup), "gr")
                                            .Add(HibernateUtil.GetDeletionCriterion("gr", deleted: false))
                                            .SetProjection(Projections.ProjectionList()
                                                .Add(Projections.Property("gr.Id"))
                                                .Add(Projections.Property("gr.Name")))
                                            .List(), "Cannot load all accessor groups", "Невозможно получить список всех типов карт");
            var result = new List<AccessorGroup>();
            // If the query left rows null, an empty list is returned rather than enumerating null.
            if (rows == null) return result;
            foreach (object[] row in rows)
            {
// ReSharper disable once UseObjectOrCollectionInitializer
                var group = new AccessorGroup();
                // Column 0 holds the id and column 1 the name, matching the projection order
                // above; the groups built here carry only these two properties.
                group.Id = HibernateUtil.GetGuid(row, 0);
                group.Name = HibernateUtil.GetRowItem<string>(row, 1);
                result.Add(group);
            }
            return result;
        }
    }
}
