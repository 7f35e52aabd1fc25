using Brarovo.Card.Domain.BO;
using Brarovo.Card.Hibernate;

namespace Brarovo.Card.Tests
{
    /// <summary>
    /// Stores the entities tests start from, through the repositories the start builds.
    /// </summary>
    public static class TestData
    {
        public static AccessorGroup Group(CardDataLayer layer, string name)
        {
            return layer.Repositories.AccessorGroup.Add(new AccessorGroup { Name = name });
        }

        public static Organization Organization(CardDataLayer layer, string name)
        {
            return layer.Repositories.Organization.Add(new Organization { Name = name, ExternalId = "org-" + name });
        }

        public static CardAccessor Card(CardDataLayer layer, AccessorGroup group, string number, Client owner = null)
        {
            return layer.Repositories.CardAccessor.Add(new CardAccessor
            {
                Number = number,
                ExternalId = "card-" + number,
                Group = group,
                Owner = owner,
                Activity = ActivityStatus.Active,
                Status = AccessorStatus.Active
            });
        }

        /// <summary>
        /// A service from cards of the group to the organization, or to cards of the group when
        /// there is no organization.
        /// </summary>
        public static Service Service(CardDataLayer layer, string name, AccessorGroup group, Organization destination = null)
        {
            var service = new Service { Name = name, ExternalId = "svc-" + name };
            service.SourceAccessorGroups.Add(group);
            if (destination != null)
            {
                service.DestinationOrganizations.Add(destination);
            }
            else
            {
                service.DestinationAccessorGroups.Add(group);
            }
            return layer.Repositories.Service.Add(service);
        }

        /// <summary>
        /// Gives the accountable (not yet stored) a counter of the type own and an account holding a
        /// counter of the type inAccount; a null type adds nothing.
        /// </summary>
        public static T WithCounters<T>(T accountable, CounterType own, CounterType inAccount = null) where T : Accountable
        {
            if (own != null)
            {
                accountable.Counters.Add(new Counter { CounterType = own });
            }
            if (inAccount != null)
            {
                accountable.Accounts.Add(new Account { Counters = { new Counter { CounterType = inAccount } } });
            }
            return accountable;
        }
    }
}
