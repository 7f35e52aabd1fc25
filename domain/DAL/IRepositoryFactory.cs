/*
 * Hands out repositories: typed properties for the entities that have extra queries, and
 * GetRepository for any IEntity.
 */
using Brarovo.Card.Domain.BO.DB;

namespace Brarovo.Card.Domain.DAL
{
    public interface IRepositoryFactory
    {
        ICardAccessorRepository CardAccessor { get; }
        IServiceRepository Service { get; }
        IServiceRequestRepository ServiceRequest { get; }
        IExternalServiceRequestRepository ExternalServiceRequest { get; }
        IOrganizationRepository Organization { get; }
        IAccessorGroupRepository AccessorGroup { get; }
        IAccountTypeRepository AccountType { get; }
        IClientRepository Client { get; }
        IRegisteredServerRepository RegisteredServer { get; }
        ICounterTypeRepository CounterType { get; }
        IScheduledTaskRepository ScheduledTask { get; }
        IAccessorRepository Accessor { get; }

        /// <summary>
        /// The only member EntitiesManager uses; it serves all of that class's generic lookups and
        /// saves.
        /// </summary>
        IRepository<T> GetRepository<T>() where T : class, IEntity;
    }
}
