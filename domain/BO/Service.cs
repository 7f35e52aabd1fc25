/*
 * Decides whether a service may run between two participants. The source is checked against the
 * source lists and the destination against the destination lists, each side through the same rule
 * in IsAccepted, and both sides must pass. Entities are compared by Id, not by reference.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Card.Domain.BO.DB;

namespace Brarovo.Card.Domain.BO
{
    public interface IServiceListener
    {
    }

    public interface IServiceEventsObservable
    {
        IList<IServiceListener> Listeners { get; set; }
    }

    /// <summary>
    /// An operation applied from a source participant to a destination participant. Each side
    /// accepts the organizations and the accessor groups listed for it.
    /// </summary>
    public class Service : BaseRevisionEntity, IExternal, IServiceEventsObservable
    {
        /// <summary>
        /// The six lists start empty, and Any over an empty list is false, so a new service accepts
        /// no participant until organizations or groups are added.
        /// </summary>
        public Service()
        {
            ExternalMapping = new List<string>();
            SourceOrganizations = new List<Organization>();
            DestinationOrganizations = new List<Organization>();
            SourceAccessorGroups = new List<AccessorGroup>();
            DestinationAccessorGroups = new List<AccessorGroup>();
            CounterTypes = new List<CounterType>();
        }

        public string Name { get; set; }

        public string ExternalId { get; set; }

        public bool IsFinancial { get; set; }

        public ServiceType ServiceType { get; set; }

        /// <summary>
        /// The account type whose accounts the service changes.
        /// </summary>
        public AccountType AccountType { get; set; }

        /// <summary>
        /// The counter types whose counters the service changes.
        /// </summary>
        public IList<CounterType> CounterTypes { get; set; }

        /// <summary>
        /// Ids under which external systems name this service.
        /// </summary>
        public IList<string> ExternalMapping { get; set; }

        public IList<Organization> SourceOrganizations { get; set; }

        public IList<Organization> DestinationOrganizations { get; set; }

        public IList<AccessorGroup> SourceAccessorGroups { get; set; }

        public IList<AccessorGroup> DestinationAccessorGroups { get; set; }

        public IList<IServiceListener> Listeners { get; set; }

        public bool IsAcceptableParticipants(Accountable source, Accountable destination)
        {
            return IsAccepted(source, SourceOrganizations, SourceAccessorGroups) &&
                   IsAccepted(destination, DestinationOrganizations, DestinationAccessorGroups);
        }

        /// <summary>
        /// Here the source is known only by its group, so only SourceAccessorGroups can accept it,
        /// and a null group is rejected; the destination follows the same rule as in the other
        /// overload.
        /// </summary>
        public bool IsAcceptableParticipants(AccessorGroup sourceGroup, Accountable destination)
        {
            return sourceGroup != null && SourceAccessorGroups.Any(g => g.Id == sourceGroup.Id) &&
                   IsAccepted(destination, DestinationOrganizations, DestinationAccessorGroups);
        }

        /// <summary>
        /// An accessor is matched only against groups, never against organizations, and an accessor
        /// with no group is rejected. Any other participant, such as an Organization, is matched by
        /// its own Id against organizations. A null participant is rejected.
        /// </summary>
        private static bool IsAccepted(Accountable participant, IList<Organization> organizations, IList<AccessorGroup> groups)
        {
            var accessor = participant as Accessor;
            if (accessor != null)
            {
                return accessor.Group != null && groups.Any(g => g.Id == accessor.Group.Id);
            }
            return participant != null && organizations.Any(o => o.Id == participant.Id);
        }
    }
}
