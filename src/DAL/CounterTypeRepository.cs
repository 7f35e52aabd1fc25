/*
 * Finds what still uses a counter type, returning names or external ids of cards, organizations,
 * account types and accessor groups, and loads counter types by name. A counter type can be
 * reached two ways: through counters an entity holds directly, or through counters on that
 * entity's accounts. Cards, organizations and accessor groups therefore run one criteria per path
 * and pass both lists to AddNewElements with the same res. The private helpers build these paths
 * on ICriteria with fixed aliases, filtering by counter type Id and by the deletion flags of each
 * joined entity.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.DAL;
using NHibernate;
using NHibernate.Criterion;

namespace Brarovo.Card.Hibernate.DAL
{
    public class CounterTypeRepository : Repository<CounterType>, ICounterTypeRepository
    {
        public CounterTypeRepository(HibernateSessionManager sessionManager) : base(sessionManager) { }

        #region ICounterTypeRepository

        public IList<String> GetActiveCardsRelated(CounterType counterType)
        {
            var res = new List<string>();
            RunSafeTransacted(session =>
            {
                // The first path uses the card's own Counters, the second the counters on the
                // card's Accounts. The queries use counterType.Id, while the error messages show
                // counterType.Name.
                var thisSetList = GetAccountableCountersCriteria<CardAccessor>(session, counterType.Id, "ExternalId").List<string>();
                AddNewElements(res, thisSetList);
                thisSetList = GetAccountCounterCriteria<CardAccessor>(session, counterType.Id, "ExternalId").List<string>();
                AddNewElements(res, thisSetList);
            }, 
                "Can't get card accessors by counter type {0}", "Невозможно получить карты по типу свойства {0}.", counterType.Name);
                
            return res;
        }

        public IList<String> GetActiveOrganizationsRelated(CounterType counterType)
        {
            var res = new List<string>();
            RunSafeTransacted(session =>
            {
                // Uses the same two paths as for cards, projected to the organization Name.
                var thisSetList = GetAccountableCountersCriteria<Organization>(session, counterType.Id, "Name").List<string>();
                AddNewElements(res, thisSetList);
                thisSetList = GetAccountCounterCriteria<Organization>(session, counterType.Id, "Name").List<string>();
                AddNewElements(res, thisSetList);
            }, 
                "Can't get organizations by counter type {0}", "Невозможно получить организации по типу свойства {0}.", counterType.Name);            
            
            return res;
        }

        public IList<String> GetActiveAccountTypesRelated(CounterType counterType)
        {
            var res = new List<string>();

            RunSafeTransacted(session =>
                {
                    // The account type's Template is joined under alias "acc" and treated as the
                    // account whose counters are checked. Only this one path is queried.
                    var criteria = session.CreateCriteria(typeof(AccountType), "at")
                        .CreateAlias("at.Template", "acc");

                    var thisSetList = AddAccountFilter(criteria, counterType.Id, "acc")
                        .Add(HibernateUtil.GetDeletionCriterion("at"))
                        .SetProjection(Projections.Property("at.Name")).List<string>();
                    AddNewElements(res, thisSetList);
                }, 
                "Can't get account types by counter type {0}", "Невозможно получить типы счетов по типу свойства {0}.", counterType.Name);
            
            return res;
        }

        public IList<String> GetActiveAccessorGroupsRelated(CounterType counterType)
        {
            var res = new List<string>();

            RunSafeTransacted(session =>
                {
                    // Each path needs its own criteria. The helpers reuse the same alias names,
                    // and inner joins for both paths on one criteria would require a match through
                    // both rather than through either.
                    ICriteria criteria = session.CreateCriteria(typeof(AccessorGroup), "ag")
                      .CreateAlias("ag.Template", "ac")
                      .Add(HibernateUtil.GetDeletionCriterion("ag"));
                    criteria = AddAccountableCountersFilter(criteria, counterType.Id, "ac")
                        .SetProjection(Projections.Property("ag.Name"));
                    var thisSetList = criteria.List<string>();
                    AddNewElements(res, thisSetList);

                    // The second path checks counters on the accounts of the group's template.
                    criteria = session.CreateCriteria(typeof(AccessorGroup), "ag")
                     .CreateAlias("ag.Template", "ac")
                     .Add(HibernateUtil.GetDeletionCriterion("ag"));
                    criteria = AddAccountCountersFilter(criteria, counterType.Id, "ac")
                        .SetProjection(Projections.Property("ag.Name"));
                    thisSetList = criteria.List<string>();
                    AddNewElements(res, thisSetList);
                },
                "Can't get accessor groups by counter type {0}", "Невозможно получить типы карт по типу свойства {0}.", counterType.Name);

            return res;
        }

        public IList<CounterType> GetByNames(ICollection<string> names)
        {
            IList<CounterType> res = new List<CounterType>();

            // An empty collection returns the empty list without querying. names must not be null,
            // because Count is read first.
            if(names.Count == 0)
                return res;

            RunSafeTransacted(session =>
                {
                    res = session.CreateCriteria(typeof(CounterType))
                    .Add(GetDeletionCriterion())
                    .Add(Restrictions.In("Name", names.ToArray()))
                    .List<CounterType>();
                }, "Cannot load counter types by names", "Невозможно получить список типов свойств по их именам");

            return res;
        }
        #endregion

        #region Service methods

        /// <summary>
        /// Builds the account path for T under alias "obj": counters on the accounts of each T. It
        /// projects "obj." plus the given property, such as "obj.ExternalId".
        /// </summary>
        private static ICriteria GetAccountCounterCriteria<T>(ISession session, Guid id, string projection) where T : Accountable
        {
            var criteria = session.CreateCriteria(typeof(T), "obj");
            return AddAccountCountersFilter(criteria, id, "obj")
                .SetProjection(Projections.Property("obj." + projection));
        }

        /// <summary>
        /// Joins alias.Accounts as "acc" and applies AddAccountFilter to those accounts. It also
        /// requires the owning alias itself to pass the deletion criterion.
        /// </summary>
        private static ICriteria AddAccountCountersFilter(ICriteria criteria, Guid id, string alias)
        {
            criteria = criteria.CreateAlias(alias + ".Accounts", "acc");
            return AddAccountFilter(criteria, id, "acc")
                .Add(HibernateUtil.GetDeletionCriterion(alias));
        }

        /// <summary>
        /// Builds the direct path for T, through counters held by T itself, projected the same way
        /// as GetAccountCounterCriteria.
        /// </summary>
        private static ICriteria GetAccountableCountersCriteria<T>(ISession session, Guid id, string projection) where T : Accountable
        {
            var criteria = session.CreateCriteria(typeof(T), "obj");
            return AddAccountableCountersFilter(criteria, id, "obj")
                .SetProjection(Projections.Property("obj." + projection));
        }

        /// <summary>
        /// Joins alias.Counters as "cnt" and its CounterType as "t", then keeps counters whose type
        /// Id equals id. Both the counter and the alias must pass the deletion criteria. The body
        /// is the same as AddAccountFilter; only the name of the alias argument differs.
        /// </summary>
        private static ICriteria AddAccountableCountersFilter(ICriteria criteria, Guid id, string alias)
        {
            return criteria.CreateAlias(alias + ".Counters", "cnt")
                .CreateAlias("cnt.CounterType", "t")
                .Add(Restrictions.Eq("t.Id", id))
                .Add(HibernateUtil.GetDeletionCriterion("cnt"))
                .Add(HibernateUtil.GetDeletionCriterion(alias));
        }
        
        /// <summary>
        /// Applied to an account alias, this keeps accounts holding an active counter of the given
        /// type. All joins are inner, so an account without such a counter drops the row.
        /// </summary>
        private static ICriteria AddAccountFilter(ICriteria criteria, Guid id, string accountAlias)
        {
            return criteria.CreateAlias(accountAlias + ".Counters", "cnt")
                .CreateAlias("cnt.CounterType", "t")
                .Add(Restrictions.Eq("t.Id", id))
                .Add(HibernateUtil.GetDeletionCriterion("cnt"))
                .Add(HibernateUtil.GetDeletionCriterion(accountAlias));
        }
        #endregion
    }
}
