/*
 * Thin facade over a session manager and a repository factory. Every generic lookup and save
 * resolves the repository for T through the factory and forwards the call to it, and RunTransacted
 * hands the work to the session manager. POSController uses it both ways: it runs its accessor
 * update and its request add inside one RunTransacted call.
 */
using System;
using System.Collections.Generic;
using Brarovo.Card.Domain.BO.DB;
using Brarovo.Card.Domain.DAL;

namespace Brarovo.Card.Domain.BO
{
    /// <summary>
    /// Entry point of the business code to the stored entities of one server.
    /// </summary>
    public class EntitiesManager
    {
        private readonly ISessionManager sessionManager;
        private readonly IRepositoryFactory repositories;

        public EntitiesManager(ISessionManager sessionManager, IRepositoryFactory repositories, ServerType serverType)
        {
            this.sessionManager = sessionManager;
            this.repositories = repositories;
            ServerType = serverType;
        }

        /// <summary>
        /// The manager that new entities, not yet loaded, save through.
        /// </summary>
        public static EntitiesManager Default { get; set; }

        /// <summary>
        /// Stored as given and never changed inside this class.
        /// </summary>
        public ServerType ServerType { get; private set; }

        public void RunTransacted(Action action)
        {
            sessionManager.RunTransacted(action);
        }

        public IRepository<T> GetRepository<T>() where T : class, IEntity
        {
            return repositories.GetRepository<T>();
        }

        public T GetById<T>(Guid id) where T : class, IEntity
        {
            return GetRepository<T>().GetById(id);
        }

        public ICollection<T> GetAllByIds<T>(IEnumerable<Guid> ids) where T : class, IEntity
        {
            return GetRepository<T>().GetAllByIds(ids);
        }

        public IList<T> GetAll<T>() where T : class, IEntity
        {
            return GetRepository<T>().GetAll();
        }

        /// <summary>
        /// Returns whatever TryGetSingleton yields, which callers such as POSController treat as
        /// possibly null.
        /// </summary>
        public T GetSingleton<T>() where T : class, IEntity
        {
            return GetRepository<T>().TryGetSingleton();
        }

        public T SaveOrUpdate<T>(T entity) where T : class, IEntity
        {
            return GetRepository<T>().SaveOrUpdate(entity);
        }
    }
}
