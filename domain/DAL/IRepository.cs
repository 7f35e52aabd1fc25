/*
 * Generic data-access contract for one entity type constrained to IEntity. EntitiesManager
 * forwards GetById, GetAllByIds, GetAll, TryGetSingleton and SaveOrUpdate to it, and POSController
 * calls Update and Add inside a transaction. The ExternalId members are generic over IExternal,
 * and the GetIdsByRevision constraint ties U to both T and IRevisionEntity.
 */
using System;
using System.Collections.Generic;
using Brarovo.Card.Domain.BO.DB;

namespace Brarovo.Card.Domain.DAL
{
    public interface IRepository<T> where T : class, IEntity
    {
        T AddInNewTransaction(T entity);
        T Add(T entity);
        T Update(T entity);
        T SaveOrUpdate(T entity);
        void Remove(T entity);
        T GetById(Guid id);
        T TryGetById(Guid id);
        bool Exists(IEntity entity);
        bool Exists(Type entityType, Guid id);
        IList<T> GetAll();
        IList<T> GetAll(bool includeDeleted);
        IList<T> GetAllLight();
        /// <summary>
        /// Returns a HashSet, which EntitiesManager hands out typed as an ICollection.
        /// </summary>
        HashSet<T> GetAllByIds(IEnumerable<Guid> ids);
        HashSet<T> GetAllByIds(IEnumerable<Guid> ids, bool includeDeleted);
        /// <summary>
        /// May return null; POSController checks the result before it uses the register.
        /// </summary>
        T TryGetSingleton();
        long GetMaxRevision();
        IList<T> GetByRevision(long revision);
        TExternal GetUniqueByExternalId<TExternal>(string externalId) where TExternal : class, IExternal;
        bool ExistsWithExternalId<TExternal>(string externalId) where TExternal : class, IExternal;
        bool IsUniqueWithExternalId<TExternal>(TExternal entity) where TExternal : class, IExternal;
        bool IsUniqueWithProperty(T entity, string propertyName, object propertyValue);
        HashSet<T> GetAllByPropertiesList<TPropertyType>(string propertyName, ICollection<TPropertyType> values);
        IDictionary<Guid, long> GetIdsByRevision<U>(long revision) where U : class, T, IRevisionEntity;
        ICollection<Guid> GetExistingIds(IEnumerable<Guid> ids);
    }
}
