/*
 * Generic NHibernate data access for entities keyed by a Guid Id, shared by the repositories that
 * derive from it. Public operations log at debug level and route their work through RunSafe or
 * CallSafe. These pass session work to the session manager and turn NHibernate and other
 * unexpected exceptions into DataAccessException, which carries a log message and a user-facing
 * message. Most reads add the not-deleted criterion, which subclasses can override. Lookups by
 * many ids or values are split into blocks of the manager's MaxBlockSize and merged, and save
 * paths call the entity's OnCreate and OnSave hooks before handing it to the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Card.Domain.BO.DB;
using Brarovo.Card.Domain.DAL;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using Brarovo.Card.Domain.Exceptions;
using Brarovo.Card.Hibernate;
using Brarovo.Card.Common;
using Brarovo.Card.Domain.BO;

namespace Brarovo.Card.Hibernate.DAL
{
    /// <summary>
    /// T must be a class implementing IEntity, which gives every entity handled here
    /// GenerateIdIfEmpty, OnCreate, OnSave and Id.
    /// </summary>
    public class Repository<T> : IRepository<T> where T : class, Domain.BO.DB.IEntity
    {
        public Repository(HibernateSessionManager sessionManager)
        {
            SessionManager = sessionManager;
        }

        /// <summary>
        /// Protected so subclasses can run their own session work; set only in the constructor.
        /// </summary>
        protected HibernateSessionManager SessionManager { get; private set; }

        /// <summary>
        /// Uses SessionManager.CallInNewTransaction rather than RunTransacted and is not wrapped in
        /// RunSafe, so exceptions from the save are not converted to DataAccessException here.
        /// </summary>
        public T AddInNewTransaction(T entity)
        {
            Log.DebugFormat("Entity {0} add in new transaction requested.", entity);
            SessionManager.CallInNewTransaction(session =>
                {
                    // The id is generated before the hooks and Save run, so they and the log line
                    // that follows see it.
                    entity.GenerateIdIfEmpty();
                    entity.OnCreate();
                    entity.OnSave();
                    session.Save(entity);
                    Log.DebugFormat("Saved {0} with id {1}: {2}", entity.GetType(), entity.Id, entity);
                    return entity;
                });
            // The value the lambda returns is discarded; the same instance that was passed in is
            // returned.
            return entity;
        }

        public T Add(T entity)
        {
            Log.DebugFormat("Entity {0} add requested.", entity);
            RunSafe(() =>
                {
                    // SaveEntity then runs OnCreate, OnSave and Save; no user-facing message is
                    // passed to RunSafe.
                    entity.GenerateIdIfEmpty();
                    SaveEntity(entity);
                }, "Can't add entity {0}.", null, entity);

            return entity;
        }

        public T Update(T entity)
        {
            Log.DebugFormat("Entity {0} update requested.", entity);
            // UpdateEntity runs OnSave only, never OnCreate, before session.Update.
            RunSafe(() => UpdateEntity(entity), "Can't update entity {0}.", null, entity);
            return entity;
        }

        public T SaveOrUpdate(T entity)
        {
            Log.DebugFormat("Entity {0} save or update requested.", entity);
            RunSafe(() =>
                        {
                            // При добавлении через SaveOrUpdate с пустым id - ошибка, поэтому Exists здесь вычислять нельзя.
                            if (entity.Id == Guid.Empty)
                            {
                                // A new entity gets its id here and is inserted, with no existence
                                // query.
                                entity.GenerateIdIfEmpty();
                                SaveEntity(entity);
                            }
                            else if (Exists(entity.GetType(), entity.Id))
                            {
                                // The id already has a row, so the entity is updated in place.
                                UpdateEntity(entity);
                            }
                            else
                            {
                                // A non-empty id with no matching row, such as an id the caller
                                // assigned to an entity never stored, is inserted under that id.
                                SaveEntity(entity);
                            }
                            Log.DebugFormat(
                                "Repository for {0} saved or updated entity {1} in current session.",
                                typeof(T),
                                entity);
                        },
                "Can't save or update entity {0}.",
                null,
                entity);
            return entity;
        }

        private void UpdateEntity(T entity)
        {
            SessionManager.RunTransacted(session =>
                {
                    // The hook runs inside the callback given to RunTransacted, so any changes it
                    // makes to the entity are in place before the session receives it.
                    entity.OnSave();
                    session.Update(entity);
                    Log.DebugFormat("Updated {0} with id {1}: {2}", entity.GetType(), entity.Id, entity);
                });
        }

        private void SaveEntity(T entity)
        {
            SessionManager.RunTransacted(session =>
                {
                    // OnCreate comes before OnSave, so the create hook runs only on insert while
                    // the save hook runs on both insert and update.
                    entity.OnCreate();
                    entity.OnSave();
                    session.Save(entity);
                    Log.DebugFormat("Saved {0} with id {1}: {2}", entity.GetType(), entity.Id, entity);
                });
        }

        public void Remove(T entity)
        {
            Log.DebugFormat("Repository for {0} requested to remove entity {1} in current session.", typeof(T), entity);
            // Calls session.Delete directly; no entity hook runs first.
            RunSafeTransacted(session => session.Delete(entity), "Can't remove entity {0}.", null, entity);
        }

        public T GetById(Guid id)
        {
            // GetById throws DataAccessException when nothing is found, while TryGetById returns
            // null.
            return GetById(id, true);
        }

        public T TryGetById(Guid id)
        {
            return GetById(id, false);
        }

        private T GetById(Guid id, bool validateNotNull)
        {
            Log.DebugFormat("Entity {0} with id {1} requested.", typeof(T), id);
            var result = default(T);
            // NHibernate's session.Get returns null for a missing id instead of throwing, which
            // lets TryGetById report absence; the deletion criterion is not applied here.
            RunSafeTransacted(session => { result = session.Get<T>(id); }, "Can't get entity by id {0}.", "Невозможно получить объект по идентификатору {0}.", id);
            if (validateNotNull)
            {
                // Formats as the type followed by the Guid; no user-facing message is given.
                ValidateEntityFound(result, "{0} with id {1} not found", null, typeof(T), id);
            }
            Log.DebugFormat("Retrieved {0} by id {1}: {2}", typeof(T), id, result);
            return result;
        }

        public bool Exists(IEntity entity)
        {
            // An entity that IsSaved accepts needs no query; otherwise a database check by its
            // runtime type and id decides.
            return entity.IsSaved() || Exists(entity.GetType(), entity.Id);
        }

        public bool Exists(Type entityType, Guid id)
        {
            Log.DebugFormat("Entity {0} existance check by id {1}.", typeof(T), id);
            var exists = false;
            RunSafeTransacted(session =>
                {
                    // A raw T-SQL IF EXISTS against the table mapped for entityType, yielding 1 or
                    // 0; no deletion criterion is involved, so deleted rows count as existing.
                    var sqlQuery = string.Format("if exists (select * from {0} where id='{1}') select 1 else select 0",
                                                 HibernateUtil.GetTableNameForType(session, entityType), id);
                    var res = session.CreateSQLQuery(sqlQuery).UniqueResult<int>();
                    // Any value other than 1 is treated as absent.
                    exists = (res == 1);
                },
                              "Can't check entity existance by id {0}.",
                              "Невозможно проверить существование объекта с идентификатором {0}.",
                              id);
            return exists;
        }

        public virtual IList<T> GetAll()
        {
            return GetAll(false);
        }

        public virtual IList<T> GetAllLight()
        {
            // The light variant falls back to the full load; AccessorGroupRepository overrides it
            // with a two-column projection.
            return GetAll();
        }

        public virtual IList<T> GetAll(bool includeDeleted)
        {
            // A null criterion means no filter, and GetAllFiltered skips null entries, so
            // includeDeleted true returns every row.
            var criterion = includeDeleted ? null : GetDeletionCriterion(deleted: false);
            return GetAllFiltered(criterion);
        }

        protected virtual ICriterion GetDeletionCriterion(bool deleted = false)
        {
            // Uses no alias; criteria built with an alias call HibernateUtil.GetDeletionCriterion
            // with that alias directly, as GetAllLight does with gr.
            return HibernateUtil.GetDeletionCriterion(null, deleted);
        }

        public virtual HashSet<T> GetAllByIds(IEnumerable<Guid> ids)
        {
            return GetAllByIds(ids, false);
        }

        public virtual HashSet<T> GetAllByIds(IEnumerable<Guid> ids, bool includeDeleted)
        {
            Log.DebugFormat("Entities {0} requested by ids.", typeof(T));

            // A set, so the same entity is not listed twice even if it comes back in more than one
            // block.
            var result = new HashSet<T>();

            Action<ISession, IEnumerable<Guid>> actionForIdsBlock = (session, idsBlock) =>
                {
                    // The id block becomes a raw SQL filter on this_, the alias NHibernate gives
                    // the root table in Criteria SQL; the SQLCriterion has no parameters, so the
                    // ids are written into the filter string.
                    var idFilter = HibernateUtil.GetFilter(idsBlock, "this_.Id");
                    var criterion = new SQLCriterion(new NHibernate.SqlCommand.SqlString(idFilter), Enumerable.Empty<object>().ToArray(), Enumerable.Empty<NHibernate.Type.IType>().ToArray());
                    // DistinctRootEntityResultTransformer collapses repeated root rows that joined
                    // fetches can produce.
                    var query = session.CreateCriteria(typeof(T))
                         .Add(criterion)
                         .SetResultTransformer(new NHibernate.Transform.DistinctRootEntityResultTransformer());
                    if (!includeDeleted)
                    {
                        query.Add(GetDeletionCriterion(deleted: false));
                    }
                    IList<T> list = query.List<T>();

                    result.UnionWith(list);
                    // Clearing the session after each block keeps the first-level cache from
                    // growing across blocks. It is flushed first, so the caller's pending changes in
                    // the joined transaction are written, not dropped. Entities already returned
                    // become detached.
                    session.Flush();
                    session.Clear();
                };

            // The format argument is typeof(T), so the messages name the requested type.
            RunSafeTransactedForIdsBlock(ids, actionForIdsBlock, "Can't get entities of type {0} by ids.", "Невозможно получить объекты {0} по идентификаторам.", typeof(T));

            return result;
        }

        protected virtual void RunForIdsBlock(IEnumerable<Guid> ids, ISession session, Action<ISession, IEnumerable<Guid>> action)
        {
            // Hands the ids, MaxBlockSize and the one session to the blocking helper; virtual so a
            // subclass can change how blocks are run.
            HibernateUtil.RunWithSessionByBlocks(ids, SessionManager.MaxBlockSize, session, action);
        }

        public T TryGetSingleton()
        {
            Log.DebugFormat("Singleton entity {0} requested.", typeof(T));
            var result = default(T);

            // Zero rows give null; more than one row makes UniqueResult throw
            // NonUniqueResultException, a HibernateException that CallSafe turns into
            // DataAccessException. No deletion criterion is applied.
            RunSafeTransacted(session => { result = (T) session.CreateCriteria(typeof (T)).UniqueResult(); }, "Can't get singleton entity of type {0}.", "Невозможно получить синглтон-объект {0}.", typeof(T));
            return result;
        }

        public long GetMaxRevision()
        {
            // Runs under CallSafe only, not through RunTransacted.
            return CallSafe(() => SessionManager.GetMaxRevision<T>(),
                            "Cannot get max revision", null);
        }

        public IList<T> GetByRevision(long revision)
        {
            Log.DebugFormat("Entities {0} were requested by revision {1}.", typeof(T), revision);
            // Strictly greater, e.g. revision 5 returns entities at 6 and above; no deletion
            // criterion is added, so deleted entities are included.
            return GetAllFiltered(Restrictions.Gt("Revision", revision));
        }

        /// <summary>
        /// Needs exactly one non-deleted match: several become BusinessProcessException, which
        /// CallSafe rethrows unchanged, and none becomes DataAccessException from
        /// ValidateEntityFound.
        /// </summary>
        public TExternal GetUniqueByExternalId<TExternal>(string externalId) where TExternal : class, IExternal
        {
            var result = default(TExternal);
            RunSafeTransacted(session =>
            {
                try
                {
                    result = session.CreateCriteria(typeof(TExternal))
                        .Add(GetDeletionCriterion(deleted: false))
                        .Add(Restrictions.Eq("ExternalId", externalId))
                        .UniqueResult<TExternal>();
                }
                catch (NonUniqueResultException ex)
                {
                    // Catching here, before CallSafe's HibernateException clause sees it, keeps a
                    // duplicate as a business error rather than a data access error.
                    Log.Error($"ExternalId identifier {externalId} not unique.", ex);
                    throw new BusinessProcessException($"ExternalId identifier {externalId} not unique.", ex);
                }
            }, "Can't get {0} by external id {1}.", null, typeof(TExternal), externalId);

            ValidateEntityFound(result, "Object with ExternalId {0} not found",
                                "Объект с внешним кодом {0} не найден. Проверьте настройки Депозитной системы braratroCard.",
                                externalId);
            return result;
        }

        /// <summary>
        /// Проверяет существование объекта с данным внешним кодом, не выкидывая исключение, если их окажется несколько.
        /// </summary>
        public bool ExistsWithExternalId<TExternal>(string externalId) where TExternal : class, IExternal
        {
            Log.DebugFormat("Entity {0} existance check by externalId {1}.", typeof(TExternal), externalId);
            var exists = false;
            RunSafeTransacted(session =>
            {
                // An Id-only projection capped at one row means duplicates never raise
                // NonUniqueResultException.
                var query = session.CreateCriteria(typeof(TExternal))
                    .Add(GetDeletionCriterion(deleted: false))
                    .Add(Restrictions.Eq("ExternalId", externalId))
                    .SetProjection(Projections.Property("Id"))
                    .SetMaxResults(1);
                var res = query.List();
                exists = (res != null && res.Count > 0);
            },
                              "Can't check entity existance by id {0}.",
                              "Невозможно проверить существование объекта с идентификатором {0}.",
                              externalId);
            return exists;
        }

        public bool IsUniqueWithExternalId<TExternal>(TExternal entity) where TExternal : class, IExternal
        {
            // The entity's own ExternalId is the value, so the check asks whether another
            // non-deleted entity also holds it.
            return IsUniqueWithPropertyInternal(entity, "ExternalId", entity.ExternalId);
        }

        public bool IsUniqueWithProperty(T entity, string propertyName, Object propertyValue)
        {
            return IsUniqueWithPropertyInternal(entity, propertyName, propertyValue);
        }

        public HashSet<T> GetAllByPropertiesList<TPropertyType>(string propertyName, ICollection<TPropertyType> values)
        {
            var result = new HashSet<T>();

            // Values are split into blocks of MaxBlockSize so each IN list stays bounded, and
            // every block's results go into one set.
            RunSafeTransacted(session => HibernateUtil.RunWithSessionByBlocks(values, SessionManager.MaxBlockSize, session, (s, valuesBlock) =>
                {
                    var elements = session
                        .CreateCriteria(typeof (T))
                        .Add(GetDeletionCriterion(deleted: false))
                        .Add(Restrictions.In(propertyName, valuesBlock.ToArray()))
                        .List<T>();

                    foreach (var element in elements)
                    {
                        result.Add(element);
                    }
                }), "Can't get {0} by property {1}.", null, typeof(T), propertyName);


            return result;
        }

        public virtual IDictionary<Guid, long> GetIdsByRevision<U>(long revision) where U : class, T, IRevisionEntity
        {
            Log.DebugFormat("Entities {0} ids were requested by revision {1}.", typeof(T), revision);
            IList<object[]> rows = null;
            RunSafeTransacted(session => rows = session.CreateCriteria(typeof(U), "entity")
                                .SetProjection(Projections.ProjectionList()
                                .Add(Projections.Alias(Projections.Property("entity.Id"), "Id"))
                                .Add(Projections.Alias(Projections.Property("entity.Revision"), "Revision")))
                                .Add(Restrictions.Gt("Revision", revision))
                                .Add(HibernateUtil.GetDeletionCriterion("entity", deleted: false))
                                .List<object[]>(), "Can't get entities ids of type {0}.", "Невозможно получить идентификаторы объектов {0}.", typeof(T));

            // No newer revision returns null, not an empty dictionary.
            if (rows.Count == 0)
            {
                return null;
            }

            Log.DebugFormat("Entities ids {0} retrieved ({1}).", typeof(T), rows.Count);

            // Each row is Id then Revision, in projection order; ToDictionary throws if the same
            // Id appears twice.
            return rows.ToDictionary(row => (Guid)row[0], row => (long)row[1]);
        }

        protected virtual bool IsUniqueWithPropertyInternal<TEntity>(TEntity entity, string propertyName, Object propertyValue) where TEntity : class, IEntity
        {
            IList<Guid> result = null;
            RunSafeTransacted(session =>
            {
                // Queries the entity's runtime type and fetches at most two ids, enough to tell
                // none, one and several apart.
                result = session.CreateCriteria(entity.GetType())
                    .Add(Restrictions.Eq(propertyName, propertyValue))
                    .Add(GetDeletionCriterion(deleted: false))
                    .SetProjection(Projections.Property("Id"))
                    .SetMaxResults(2)
                    .List<Guid>();
            },
            "Can't get {0} by {1} {2}.", null, typeof(TEntity), propertyName, propertyValue
            );
            // No match means unique.
            if (result == null || result.Count == 0)
                return true;
            // One match is unique only when it is this entity, e.g. saving a record without
            // changing the value; two matches are never unique.
            return result.Count == 1 ? entity.Id.Equals(result[0]) : false;
        }

        protected virtual IList<T> GetAllFiltered()
        {
            return GetAllFiltered((ICollection<ICriterion>) null);
        }

        protected virtual IList<T> GetAllFiltered(ICriterion additionalCriterion)
        {
            // A null criterion becomes an array holding one null, which the loop below skips.
            return GetAllFiltered(new[] {additionalCriterion});
        }

        protected virtual IList<T> GetAllFiltered(ICollection<ICriterion> additionalCriterions)
        {
            Log.DebugFormat("Entities {0} requested.", typeof(T));
            IList<T> result = null;
            RunSafeTransacted(session =>
                                  {
                                      var criteria = session
                                          .CreateCriteria(typeof (T))
                                          .SetResultTransformer(new NHibernate.Transform.DistinctRootEntityResultTransformer());
                                      if (additionalCriterions != null)
                                      {
                                          foreach (var additionalCriterion in additionalCriterions)
                                          {
                                              // Null entries are skipped, which is how
                                              // GetAll(true) loads without a filter.
                                              if (additionalCriterion != null)
                                              {
                                                  criteria.Add(additionalCriterion);
                                              }
                                          }
                                      }
                                      result = criteria.List<T>();
                                  },
                              "Can't get entities of type {0}.", "Невозможно получить объекты {0}.", typeof(T));
            Log.DebugFormat("Entities {0} retrieved ({1}).", typeof(T), result.Count);
            return result;
        }

        protected virtual void RunSafeTransactedForIdsBlock(IEnumerable<Guid> ids, Action<ISession, IEnumerable<Guid>> action, string errorMessage, string frontErrorMessage, params object[] p)
        {
            Action<ISession> sessionAction = session =>
                {
                    // All blocks run inside one RunTransacted call with a single session and share
                    // RunSafe's exception mapping.
                    RunForIdsBlock(ids, session, action);
                };

            RunSafe(() => SessionManager.RunTransacted(sessionAction), errorMessage, frontErrorMessage, p);
        }

        protected virtual void RunSafeTransacted(Action<ISession> action, string errorMessage, string frontErrorMessage = null, params object[] p)
        {
            // frontErrorMessage defaults to null, so callers may leave out the user-facing text.
            RunSafe(() => SessionManager.RunTransacted(action), errorMessage, frontErrorMessage, p);
        }

        protected virtual TResult CallSafeTransacted<TResult>(Func<ISession, TResult> action, string errorMessage, string frontErrorMessage, params object[] p)
        {
            return CallSafe(() => SessionManager.CallTransacted(action), errorMessage, frontErrorMessage, p);
        }

        /// <summary>
        /// HibernateException and OutOfMemoryException become DataAccessException, the latter with
        /// an insufficient-memory note added to the user message. BusinessProcessException and
        /// DataAccessException pass through unchanged, and anything else becomes
        /// DataAccessException with an unknown-error note. The general clause is last because it
        /// matches every exception.
        /// </summary>
        protected virtual TResult CallSafe<TResult>(Func<TResult> action, string errorMessage, string frontErrorMessage, params object[] p)
        {
            try
            {
                return action();
            }
            catch (HibernateException ex)
            {
                throw new DataAccessException(Util.GetMessage(errorMessage, p), Util.GetMessage(frontErrorMessage, p), ex);
            }
            catch (OutOfMemoryException ex)
            {
                throw new DataAccessException(Util.GetMessage(errorMessage, p), Util.GetMessage(frontErrorMessage, p, " Недостаточно памяти."), ex);
            }
            catch (BusinessProcessException)
            {
                // A bare throw keeps the original stack trace.
                throw;
            }
            catch (DataAccessException)
            {
                // Already converted, for instance by an inner RunSafe, so it is not wrapped a
                // second time.
                throw;
            }
            catch (Exception ex)
            {
                throw new DataAccessException(Util.GetMessage(errorMessage, p), Util.GetMessage(frontErrorMessage, p, " Неизвестная ошибка."), ex);
            }
        }

        protected virtual void RunSafe(Action action, string errorMessage, string frontErrorMessage, params object[] p)
        {
            // Adapts an Action to CallSafe by returning a dummy true, so both share one exception
            // mapping.
            CallSafe(() =>
            {
                action();
                return true;
                }
                , errorMessage, frontErrorMessage, p);
        }

        /// <summary>
        /// Returns its argument so it can be used inline; null becomes DataAccessException with no
        /// inner exception.
        /// </summary>
        public static TEntity ValidateEntityFound<TEntity>(TEntity entity, string errorMessage, string frontMessage, params object[] p) where TEntity : class, IEntity
        {
            if (entity == null)
            {
                throw new DataAccessException(Util.GetMessage(errorMessage, p), Util.GetMessage(frontMessage, p));
            }
            return entity;
        }

        public ICollection<Guid> GetExistingIds(IEnumerable<Guid> ids)
        {
            Log.DebugFormat("Existing ids requested for type {0}.", typeof(T));
            var result = new List<Guid>();

            // Collects the input ids that have a row, block by block; no deletion criterion is
            // added, so deleted entities count as existing.
            Action<ISession, IEnumerable<Guid>> actionForIdsBlock = (session, idsBlock) =>
            {
                var criteria = session
                    .CreateCriteria(typeof(T))
                    .Add(Restrictions.In("Id", idsBlock.ToArray()))
                    .SetProjection(Projections.ProjectionList().Add(Projections.Property("Id")));
            
                result.AddRange(criteria.List<Guid>());
            };

            RunSafeTransactedForIdsBlock(ids, actionForIdsBlock, "Can't get existing entities of type {0}.", null, typeof (T));

            return result;
        }

        protected void AddNewElements(List<string> result, IList<string> elements)
        {
            // Appends only strings not yet in result, keeping the order of first appearance.
            foreach (string element in elements)
            {
                if (!result.Contains(element))
                {
                    result.Add(element);
                }
            }
        }
        #region Private Fields
        /// <summary>
        /// Static fields exist once per closed generic type, so each Repository&lt;T&gt;
        /// instantiation gets its own logger, and subclasses log through it.
        /// </summary>
        protected static readonly ILog Log = LogManager.GetLogger(typeof(Repository<T>));
        #endregion
    }
}
