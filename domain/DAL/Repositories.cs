/*
 * Entity-specific repository interfaces, each extending IRepository<T> with queries the generic
 * contract lacks. A recurring pattern is the GetActive…Related family, which takes an entity and
 * returns a list of strings, alongside IsInActiveScheduledTasks, which returns a bool. Several
 * entities share these same shapes. The remaining members look up by card number, client code,
 * notification interval, mapping id, client request id or processing status.
 */
using System;
using System.Collections.Generic;
using Brarovo.Card.Domain.BO;

namespace Brarovo.Card.Domain.DAL
{
    public interface IAccessorRepository : IRepository<Accessor>
    {
    }

    public interface ICardAccessorRepository : IRepository<CardAccessor>
    {
        CardAccessor GetUniqueByNumber(string number);
        /// <summary>
        /// Takes the same IntervalType as Client.NotificationPeriods and
        /// ScheduledTask.IntervalType.
        /// </summary>
        IList<Guid> GetCardIdsByClientIntervalType(IntervalType intervalType);
        /// <summary>
        /// Pairs with IClientRepository.GetClientCodes, whose HashSet of Client.Code values fits
        /// this ICollection parameter.
        /// </summary>
        IList<CardAccessor> GetCardsByClientCodes(ICollection<string> clientCodes);
    }

    public interface IClientRepository : IRepository<Client>
    {
        IList<string> GetActiveCardsRelated(Client client);
        /// <summary>
        /// Matches against the Client.NotificationPeriods list.
        /// </summary>
        IList<Client> GetLightByNotificationPeriodType(IntervalType notificationPeriod);
        HashSet<string> GetClientCodes();
    }

    public interface IOrganizationRepository : IRepository<Organization>
    {
        IList<string> GetActiveOperationsRelated(Organization organization);
        IList<string> GetActiveClientsRelated(Organization organization);
        bool IsInActiveScheduledTasks(Organization organization);
    }

    public interface IAccountTypeRepository : IRepository<AccountType>
    {
        IList<string> GetActiveOperationsRelated(AccountType accountType);
        IList<string> GetActiveOrganizationsRelated(AccountType accountType);
        IList<string> GetActiveCardsRelated(AccountType accountType);
        IList<string> GetActiveAccessorGroupsRelated(AccountType accountType);
    }

    public interface IAccessorGroupRepository : IRepository<AccessorGroup>
    {
        IList<string> GetActiveOperationsRelated(AccessorGroup group);
        IList<string> GetActiveCardsRelated(AccessorGroup group);
        bool IsInActiveScheduledTasks(AccessorGroup group);
        IList<AccessorGroup> GetByNames(ICollection<string> names);
    }

    public interface ICounterTypeRepository : IRepository<CounterType>
    {
        IList<string> GetActiveCardsRelated(CounterType counterType);
        IList<string> GetActiveOrganizationsRelated(CounterType counterType);
        IList<string> GetActiveAccountTypesRelated(CounterType counterType);
        IList<string> GetActiveAccessorGroupsRelated(CounterType counterType);
        IList<CounterType> GetByNames(ICollection<string> names);
    }

    public interface IServiceRepository : IRepository<Service>
    {
        Service GetUniqueFromMapping(string mappedId);
        ICollection<Service> GetAcceptableServices(Accountable participant1, Accountable participant2);
        /// <summary>
        /// Same as the two-participant overload, but takes an AccessorGroup in place of the first
        /// participant.
        /// </summary>
        ICollection<Service> GetAcceptableServices(AccessorGroup accessorGroup, Accountable participant);
        IList<string> GetActiveCardsRelated(Service service);
        IList<string> GetActiveOrganizationsRelated(Service service);
        IList<string> GetActiveAccountTypesRelated(Service service);
        IList<string> GetActiveAccessorGroupsRelated(Service service);
        bool IsInActiveScheduledTasks(Service service);
    }

    public interface IServiceRequestRepository : IRepository<ServiceRequest>
    {
        /// <summary>
        /// includeNotAbortable concerns ServiceRequest.IsAbortable, which POSController sets true
        /// on every request it makes.
        /// </summary>
        IList<ServiceRequest> GetLastActiveByAccessor(Accessor accessor, bool includeNotAbortable, int number);
        ServiceRequest GetLastActiveAbortableByAccessor(Accessor accessor);
        ICollection<ServiceRequest> GetByPeriod(DateTime periodStart, DateTime periodEnd);
        ICollection<ServiceRequest> GetChildRequests(ServiceRequest request);
        /// <summary>
        /// Keyed on ServiceRequest.ClientRequestId, which is nullable on the entity.
        /// </summary>
        ServiceRequest GetByClientRequestId(Guid clientRequestId);
    }

    public interface IExternalServiceRequestRepository : IRepository<ExternalServiceRequest>
    {
        IList<ExternalServiceRequest> GetNotProcessedRequests();
        /// <summary>
        /// The paged overload takes a maximum size and a set of ids to skip; GetRequestsByStatuses
        /// repeats the same pairing.
        /// </summary>
        IList<ExternalServiceRequest> GetNotProcessedRequests(int maxSize, ICollection<Guid> idsToSkip);
        IList<ExternalServiceRequest> GetRequestsByStatuses(ICollection<ExternalServiceRequestStatus> statuses);
        IList<ExternalServiceRequest> GetRequestsByStatuses(ICollection<ExternalServiceRequestStatus> statuses, int maxSize, ICollection<Guid> idsToSkip);
        ExternalServiceRequest GetByRequestId(Guid requestId);
    }

    public interface IRegisteredServerRepository : IRepository<RegisteredServer>
    {
        /// <summary>
        /// Both methods take the delay as whole seconds in a long.
        /// </summary>
        IList<RegisteredServer> GetProblemServers(long delayInSeconds);
        IList<RegisteredServer> GetRecoveredServers(long delayInSeconds);
    }

    /// <summary>
    /// Adds nothing to IRepository&lt;ScheduledTask&gt;.
    /// </summary>
    public interface IScheduledTaskRepository : IRepository<ScheduledTask>
    {
    }
}
