/*
 * Looks up, for one account type, the names or identifiers of entities that still use it.
 * Operations come from a resource HQL query, organizations and cards from a shared criteria
 * builder, and accessor groups from inline HQL. Each public method runs its query inside
 * RunSafeTransacted, passing an English and a Russian error text with the account type as the
 * format argument. The lambda copies the list into a local, which is returned after the call.
 */
using System;
using System.Collections.Generic;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.DAL;
using NHibernate;
using NHibernate.Criterion;

using R = Brarovo.Card.Hibernate.Properties.Resources;

namespace Brarovo.Card.Hibernate.DAL
{
    public class AccountTypeRepository : Repository<AccountType>, IAccountTypeRepository
    {
        public AccountTypeRepository(HibernateSessionManager sessionManager) : base(sessionManager) { }

        #region IAccountTypeRepository
        public IList<String> GetActiveOperationsRelated(AccountType accountType)
        {
            IList<String> res = null;

            RunSafeTransacted(session =>
                {
                    // The HQL text is stored in the resources class under this name and must
                    // declare the AccountType named parameter bound on the next line.
                    var query = session.CreateQuery(R.SelectServicesByStrategiesAccountTypes);
                    query.SetEntity("AccountType", accountType);

                    res = query.List<string>();
                }, "Can't get services for accountType {0}", "Невозможно получить операции для типа счета {0}.", accountType);

            return res;
        }

        public IList<String> GetActiveOrganizationsRelated(AccountType accountType)
        {
            IList<String> res = null;

            RunSafeTransacted(session =>
            {
                res = CreateCriteria<Organization>(session, accountType, "Name").List<String>();
            }, "Can't get organizations for account type {0}", "Невозможно получить организации для типа счета {0}.", accountType);

            return res;
        }

        public IList<String> GetActiveCardsRelated(AccountType accountType)
        {
            IList<String> res = null;
            RunSafeTransacted(session =>
            {
                res = CreateCriteria<CardAccessor>(session, accountType, "ExternalId").List<String>();
            }, "Can't get cards for account type {0}", "Невозможно получить карты для типа счета {0}.", accountType);

            return res;
        }

        public IList<String> GetActiveAccessorGroupsRelated(AccountType accountType)
        {
            IList<String> res = null;

            RunSafeTransacted(session =>
            {
                // Rows whose IsDeleted is null count as active. A name appears once per matching
                // account, since the select has no distinct.
                var query = session.CreateQuery(@"
select ag.Name from
AccessorGroup ag
inner join ag.Template t
inner join t.Accounts acc
where acc.AccountType = :AccountType
and (ag.IsDeleted <> 1 or ag.IsDeleted is null)
and (acc.IsDeleted <> 1 or acc.IsDeleted is null)
and (t.IsDeleted <> 1 or t.IsDeleted is null)
");
                query.SetEntity("AccountType", accountType);

                res = query.List<string>();
            }, "Can't get accessor groups for account type {0}", "Невозможно получить типы карт для типа счета {0}.", accountType);

            return res;
        }
        #endregion

        #region Service methods
        /// <summary>
        /// Inner joins T to its Accounts under alias "ac" and keeps only those T and accounts that
        /// pass the deletion criteria. The account's AccountType must equal the argument. It
        /// projects the single property named by projectionName, such as "Name" for organizations
        /// or "ExternalId" for cards.
        /// </summary>
        protected ICriteria CreateCriteria<T>(ISession session, AccountType accountType, string projectionName) where T : Accountable
        {
            return session.CreateCriteria(typeof(T))
                .Add(GetDeletionCriterion())
                .CreateAlias("Accounts", "ac")
                .Add(HibernateUtil.GetDeletionCriterion("ac"))
                .Add(Restrictions.Eq("ac.AccountType", accountType))
                .SetProjection(Projections.Property(projectionName));
        }
        #endregion
    }
}
