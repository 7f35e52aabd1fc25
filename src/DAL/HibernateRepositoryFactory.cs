/*
 * Hands out repositories keyed by entity type, and all of them share one session manager. The
 * constructor builds the twelve specialised repositories, exposes each through its own property
 * and registers it in a per-instance dictionary. GetRepository<T> returns the registered
 * repository, or lazily creates, caches and returns a generic Repository<T>. The code touches the
 * dictionary only while holding its SyncRoot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using log4net;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.BO.DB;
using Brarovo.Card.Domain.DAL;

namespace Brarovo.Card.Hibernate.DAL
{
	public class HibernateRepositoryFactory : IRepositoryFactory
	{
		protected HibernateSessionManager SessionManager { get; set; }

		/// <summary>
		/// Maps an entity type to its repository instance; values are stored as object because the
		/// repositories have different generic types.
		/// </summary>
		private readonly Dictionary<Type, object> defaultRepositories = new Dictionary<Type, object>();

		/// <summary>
		/// Registers nothing: the dictionary stays empty and every repository property stays null.
		/// </summary>
		protected HibernateRepositoryFactory() { }

		public ICardAccessorRepository CardAccessor { get; private set; }
		public IServiceRepository Service { get; private set; }
		public IServiceRequestRepository ServiceRequest { get; private set; }
		public IExternalServiceRequestRepository ExternalServiceRequest { get; private set; }
		public IOrganizationRepository Organization { get; private set; }
		public IAccessorGroupRepository AccessorGroup { get; private set; }
		public IAccountTypeRepository AccountType { get; private set; }
		public IClientRepository Client { get; private set; }
		public IRegisteredServerRepository RegisteredServer { get; private set; }
		public ICounterTypeRepository CounterType { get; private set; }
		public IScheduledTaskRepository ScheduledTask { get; private set; }
		public IAccessorRepository Accessor { get; private set; }

		protected HibernateRepositoryFactory(HibernateSessionManager sessionManager)
		{
			SessionManager = sessionManager;

			lock (DefaultRepositoriesLock)
			{
				CardAccessor = new CardAccessorRepository(sessionManager);
				// typeof here resolves to the entity type, not to the property, so the key is the
				// same type that GetRepository<T> later looks up. Add throws on a duplicate key,
				// so each type can be registered only once.
				DefaultRepositories.Add(typeof (CardAccessor), CardAccessor);

				Service = new ServiceRepository(sessionManager);
				DefaultRepositories.Add(typeof(Service), Service);

				ServiceRequest = new ServiceRequestRepository(sessionManager);
				DefaultRepositories.Add(typeof(ServiceRequest), ServiceRequest);

				ExternalServiceRequest = new ExternalServiceRequestRepository(sessionManager);
				DefaultRepositories.Add(typeof(ExternalServiceRequest), ExternalServiceRequest);

				Organization = new OrganizationRepository(sessionManager);
				DefaultRepositories.Add(typeof(Organization), Organization);

				AccessorGroup = new AccessorGroupRepository(sessionManager);
				DefaultRepositories.Add(typeof(AccessorGroup), AccessorGroup);

				AccountType = new AccountTypeRepository(sessionManager);
				DefaultRepositories.Add(typeof(AccountType), AccountType);

				Client = new ClientRepository(sessionManager);
				DefaultRepositories.Add(typeof(Client), Client);

				RegisteredServer = new RegisteredServerRepository(sessionManager);
				DefaultRepositories.Add(typeof(RegisteredServer), RegisteredServer);

				CounterType = new CounterTypeRepository(sessionManager);
				DefaultRepositories.Add(typeof(CounterType), CounterType);

				ScheduledTask = new ScheduledTaskRepository(sessionManager);
				DefaultRepositories.Add(typeof(ScheduledTask), ScheduledTask);

				Accessor = new AccessorRepository(sessionManager);
				DefaultRepositories.Add(typeof(Accessor), Accessor);
			}
		}

		protected Dictionary<Type, object> DefaultRepositories { get { return defaultRepositories; } }

		/// <summary>
		/// SyncRoot of the dictionary itself, so the constructor and GetRepository share one lock
		/// per factory instance.
		/// </summary>
		protected object DefaultRepositoriesLock { get { return (DefaultRepositories as ICollection).SyncRoot; } }

		public virtual IRepository<T> GetRepository<T>() where T : class, IEntity
		{
			Type t = typeof(T);
			object result;

			lock (DefaultRepositoriesLock)
			{
				// Example: GetRepository<Organization>() finds the OrganizationRepository
				// registered in the constructor. A type that was never registered gets a new
				// Repository<T> stored here, so later calls return that same instance.
				if (!DefaultRepositories.TryGetValue(t, out result))
				{
					log.Debug("Requesting new repository for type " + t);
					log.Info("Creating new repository for type " + t);
					result = new Repository<T>(SessionManager);
					DefaultRepositories.Add(t, result);
				}
			}

			return (IRepository<T>)result;
		}

		private static readonly ILog log = LogManager.GetLogger(typeof(HibernateRepositoryFactory));
	}
}
