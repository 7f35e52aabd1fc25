/*
 * Builds HQL and Criteria fragments, runs id-keyed lookups in blocks, and reads typed values out
 * of HQL result rows for the rest of the data layer. The string helpers (GetFilter, Where, And,
 * Or) all go through Concat, which skips blank clauses and puts the operator only between clauses
 * that are really emitted. The IsDeleted helpers treat a null flag as "not deleted", in both
 * criteria and HQL form. The stateless-session extensions at the end write collection rows and
 * entities directly through NHibernate persisters, without tracking state in a session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Exceptions;
using NHibernate.Mapping;
using NHibernate.Persister.Entity;
using NHibernate.Transform;
using Brarovo.Card.Common;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.BO.DB;
using Brarovo.Card.Domain.Exceptions;
using NHibernate.Persister.Collection;
using NHibernate.Engine;
using NHibernate.Collection;

namespace Brarovo.Card.Hibernate
{
    public static class HibernateUtil
    {
        /// <summary>
        /// Renders the values as a parenthesised, comma-separated list of single-quoted items for
        /// an HQL "in" clause. For example, two Guids give "('g1','g2')", and an empty sequence
        /// gives "()". Each value is written with its ToString and is not escaped.
        /// </summary>
        public static string GetFilterString<T>(IEnumerable<T> parameters)
        {
            var sb = new StringBuilder();
            sb.Append("(");

            bool isFirst = true;
            foreach (var parameter in parameters)
            {
                if (!isFirst)
                {
                    sb.Append(",");
                }
                // The comma goes before every item except the first, so the list never has a
                // trailing separator.
                sb.Append("'").Append(parameter).Append("'");
                isFirst = false;
            }
            sb.Append(")");

            return sb.ToString();
        }

        public static string GetFilter(IEnumerable<Guid> filter, String varName)
        {
            return GetFilter(filter, varName, true);
        }

        /// <summary>
        /// Returns "" for a null or empty filter, so callers can append the result unconditionally.
        /// Otherwise, for varName "c.Id" it returns "c.Id in ('g1','g2')", prefixed with " and "
        /// when first is false.
        /// </summary>
        public static string GetFilter(IEnumerable<Guid> filter, String varName, bool first)
        {
            if (filter == null || !filter.Any())
            {
                return "";
            }
            return And(first, varName + " in " + GetFilterString(filter));
        }

        #region Common

        [Obsolete("Use Guid.GetHashCode() or (object == null ? 0 : object.GetHashCode()[for custom types]) instead")]
        public static int GetHash(object o)
        {
            return (o == null) ? 0 : o.GetHashCode();
        }

        [Obsolete("Use EqualityComparer.Default.Equals(object, object) instead")]
        public static bool ObjectsNullOrEqual(object o1, object o2)
        {
            return o1 != null ? o1.Equals(o2) : o2 == null;
        }
        #endregion

        #region basic criteria/subcriteria
        /// <summary>
        ///     Возращает фильтр IS_DELETED
        /// </summary>
        public static ICriterion GetDeletionCriterion(string alias, bool deleted = false, bool bypassFilter = false)
        {
            // Delegates to GetBoolCriterion on the IsDeleted property. With deleted false, rows
            // whose flag is null also count as not deleted.
            return GetBoolCriterion(alias, "IsDeleted", deleted);
        }

        public static ICriterion GetBoolCriterion(string property, bool flag)
        {
            return GetBoolCriterion(null, property, flag);
        }

        /// <summary>
        /// Builds an equality restriction on the optionally alias-qualified property.
        /// </summary>
        public static ICriterion GetBoolCriterion(string alias, string property, bool flag)
        {
            string prop = GetProperty(alias, property);
            var eq = Restrictions.Eq(prop, flag);
            // A true flag must match exactly, but a false flag also accepts NULL. An unset column
            // is therefore treated as false: "p = false or p is null".
            return flag ? eq : Restrictions.Or(Restrictions.IsNull(prop), eq);
        }

        public static string GetDeletionStringFilter(string alias, bool deleted = false, bool bypassFilter = false)
        {
            string prop = GetProperty(alias, "IsDeleted");
            // This is the HQL-string counterpart of GetDeletionCriterion. With alias "st" and
            // deleted false it yields "(st.IsDeleted <> 1 or st.IsDeleted is null)", with the
            // parentheses keeping the "or" from binding to surrounding "and" clauses.
            return String.Format(deleted
                                     ? "{0} = 1"
                                     : "({0} <> 1 or {0} is null)",
                                 prop);
        }

        /// <summary>
        /// Returns "" when no clause has text. Otherwise, Where("a", "", "b") gives " where a and
        /// b"; the leading space lets it be appended straight after a "from" part.
        /// </summary>
        public static string Where(params string[] clauses)
        {
            if (!HasText(clauses))
            {
                return "";
            }

            var buf = new StringBuilder(" where ")
                    .Append(And(true, clauses));

            return buf.ToString();
        }

        public static string Or(bool first, params string[] clauses)
        {
            return Concat(first, "or", clauses);
        }

        public static string And(bool first, params string[] clauses)
        {
            return Concat(first, "and", clauses);
        }

        /// <summary>
        /// The first argument tells whether the output starts a condition. If it is false, even the
        /// first non-blank clause is prefixed with the operator. For example, And(false, "a", "b")
        /// yields " and a and b", while And(true, "a", "b") yields "a and b".
        /// </summary>
        private static string Concat(bool first, string oper, params string[] clauses)
        {
            if (!HasText(clauses))
            {
                return "";
            }

            var buf = new StringBuilder();
            foreach (string clause in clauses)
            {
                if (!HasText(clause))
                {
                    continue;
                }
                // The first flag is cleared only after a clause is actually appended. Blank
                // clauses therefore never consume the "no leading operator" slot.
                if (!first)
                {
                    buf.Append(" ").Append(oper).Append(" ");
                }
                buf.Append(clause);
                first = false;
            }

            return buf.ToString();
        }

        internal static bool HasText(params string[] strings)
        {
            if (strings == null || strings.Length == 0)
            {
                return false;
            }
            // Returns true as soon as any element has non-whitespace text. A null or empty array
            // counts as no text.
            return strings.Any(s => s.Trim().Length > 0);
        }

        /// <summary>
        /// A null alias leaves the property unqualified, so "IsDeleted" stays "IsDeleted", while
        /// alias "card" gives "card.IsDeleted".
        /// </summary>
        internal static string GetProperty(string alias, string prop)
        {
            if (alias == null)
            {
                return prop;
            }
            else
            {
                return alias + '.' + prop;
            }
        }
        #endregion
        #region column-based loading helpers

        /// <summary>
        /// Hands the arguments to Util.RunByBlocks with maxBlockSize and runs the action for each
        /// block it yields, always with the same session.
        /// </summary>
        public static void RunWithSessionByBlocks<T>(IEnumerable<T> args, int maxBlockSize, ISession session, Action<ISession, IEnumerable<T>> action)
        {
            Util.RunByBlocks(args, maxBlockSize, b => action(session, b));
        }

        public static void LoadNames<T, TSrc>(string nameProperty, ICollection<TSrc> idsSource, Func<TSrc, ICollection<Guid?>> func, ISession session, int maxBlockSize, Dictionary<Guid, string> result) where T : class, IEntity
        {
            LoadNames<T>(nameProperty, GetIds(idsSource, func), session, maxBlockSize, result);
        }

        /// <summary>
        /// For each block of ids, it runs a projection query that fetches only Id and the named
        /// property of entity T. It returns the rows as alias-keyed maps instead of loading whole
        /// entities. Names are added to the caller-owned result dictionary.
        /// </summary>
        public static void LoadNames<T>(string nameProperty, ICollection<Guid> ids, ISession session, int maxBlockSize, Dictionary<Guid, string> result) where T : class, IEntity
        {
            RunWithSessionByBlocks(ids, maxBlockSize, session,
                            (s, guids) =>
                            {
                                var objs = s.CreateCriteria(typeof(T))
                                    .Add(Restrictions.In("Id", guids.ToArray()))
                                    .SetProjection(Projections.ProjectionList().Add(Projections.Property(nameProperty), nameProperty).Add(Projections.Property("Id"), "Id"))
                                    .SetResultTransformer(new AliasToEntityMapResultTransformer())
                                    .List();
                                foreach (IDictionary map in objs)
                                {
                                    var id = (Guid)map["Id"];
                                    var name = (string)map[nameProperty];
                                    // An id already present in result keeps its first name,
                                    // whether it was added by an earlier block or by the caller
                                    // before the call.
                                    if (!result.ContainsKey(id))
                                    {
                                        result.Add(id, name);
                                    }
                                }
                            });
        }

        /// <summary>
        /// Collects the distinct non-null ids that func yields for each source item into a HashSet.
        /// The same id from several items therefore appears once in the returned set.
        /// </summary>
        public static ICollection<Guid> GetIds<TSrc>(ICollection<TSrc> src, Func<TSrc, ICollection<Guid?>> func)
        {
            var ids = new HashSet<Guid>();
            foreach (var item in src)
            {
                TryAddId(ids, func(item));
            }
            return ids;
        }

        /// <summary>
        /// A null collection from func is ignored, and null entries and ids already present are
        /// skipped, so ids stays free of duplicates.
        /// </summary>
        public static void TryAddId(ICollection<Guid> ids, ICollection<Guid?> idsToAdd)
        {
            if (idsToAdd == null)
            {
                return;
            }
            foreach (var guid in idsToAdd)
            {
                if (guid.HasValue && !ids.Contains(guid.Value))
                {
                    ids.Add(guid.Value);
                }
            }
        }

        /// <summary>
        /// Returns null both for a null id and for an id that is absent from the dictionary.
        /// </summary>
        public static string GetName(Guid? id, IDictionary<Guid, string> dict)
        {
            if (id.HasValue && dict.ContainsKey(id.Value))
            {
                return dict[id.Value];
            }
            return null;
        }
        #endregion
        #region utils for handling HQL results rows
        /// <summary>
        /// The row helpers below cast a cell by position or alias. The Guid, DateTime and bool?
        /// casts unbox directly, so a non-nullable Guid or DateTime cell must not be null. The int
        /// and decimal helpers map null to 0 instead.
        /// </summary>
        public static T GetRowItem<T>(object[] row, int index) where T : class
        {
            return (T)row[index];
        }

        public static T GetRowItem<T>(IDictionary row, string alias) where T: class
        {
            return (T)row[alias];
        }

        public static Guid? GetNullableGuid(IDictionary row, string alias)
        {
            return (Guid?)row[alias];
        }

        public static Guid? GetNullableGuid(object[] row, int index)
        {
            return (Guid?)row[index];
        }

        public static Guid GetGuid(object[] row, int index)
        {
            return (Guid)row[index];
        }

        public static Guid GetGuid(IDictionary row, string alias)
        {
            return (Guid)row[alias];
        }

        public static DateTime? GetNullableDateTime(object[] row, int index)
        {
            return (DateTime?)row[index];
        }

        public static DateTime? GetNullableDateTime(IDictionary row, string alias)
        {
            return (DateTime?)row[alias];
        }

        public static DateTime GetDateTime(object[] row, int index)
        {
            return (DateTime)row[index];
        }

        public static DateTime GetDateTime(IDictionary row, string alias)
        {
            return (DateTime)row[alias];
        }

        public static decimal GetDecimal(object[] row, int index)
        {
            var result = GetNullableDecimal(row, index);
            // A NULL cell yields 0, so callers cannot tell it apart from a stored zero. Use
            // GetNullableDecimal when that difference matters.
            return result.HasValue ? result.Value : 0;
        }

        public static decimal? GetNullableDecimal(IList<object> row, int index)
        {
            return (decimal?)row[index];
        }

        public static decimal? GetNullableDecimal(IDictionary row, string alias)
        {
            return (decimal?)row[alias];
        }

        public static decimal GetDecimal(IDictionary row, string alias)
        {
            var res = (decimal?)row[alias];
            return res.HasValue ? res.Value : 0;
        }

        public static int GetInt(IDictionary row, string alias)
        {
            var res = (int?)row[alias];
            return res.HasValue ? res.Value : 0;
        }

        public static int GetInt(object[] row, int index)
        {
            var res = (int?)row[index];
            return res.HasValue ? res.Value : 0;
        }

        public static bool? GetNullableBool(object[] row, int index)
        {
            return (bool?)row[index];
        }

        /// <summary>
        /// Accepts both integer and boolean column representations. Null gives false, an int gives
        /// true only when it is greater than 0 (so 1 is true and 0 or -1 is false), and anything
        /// else is unboxed as bool.
        /// </summary>
        public static bool GetBool(object[] row, int index)
        {
            object val = row[index];
            if (val == null)
            {
                return false;
            }
            else if (val is int)
            {
                return (int)val > 0;
            }
            else
            {
                return (bool)val;
            }
        }

        /// <summary>
        /// True only when the entity is of type T and flagged deleted. A null entity fails the type
        /// test and gives false.
        /// </summary>
        public static bool IsDeletedOfType<T>(IEntity entity) where T : class, IEntity
        {
            return (entity is T) && entity.IsDeleted;
        }
        #endregion

        #region DomainUtils
        /// <summary>
        /// Gives a display name by concrete type: a card's Number or an organization's Name. A null
        /// accountable returns null, and any other subtype throws DataAccessException.
        /// </summary>
        public static string GetName(Accountable accountable)
        {
            if (accountable == null)
            {
                return null;
            }
            CardAccessor cardAccessor = accountable as CardAccessor;
            if (cardAccessor != null)
            {
                return cardAccessor.Number;
            }
            Organization organization = accountable as Organization;
            if (organization != null)
            {
                return organization.Name;
            }
            throw new DataAccessException(string.Format("Unknown accountable type {0}", accountable.GetType()));
        }
        #endregion

        #region farrago
        
        public static bool GetBool(IDictionary row, string alias)
        {
            object val = row[alias];
            if (val is int)
            {
                return (int)val > 0;
            }

            // Same rules as the positional GetBool. The null-coalescing makes a missing or null
            // cell unbox as false.
            return (bool)(val ?? false);
        }

        /// <summary>
        /// BHF-2084
        /// </summary>
        public static string GetTableNameForType(ISession session, Type type)
        {
            // Resolves the NHibernate entity name for the CLR type, then that entity's persister,
            // and returns the persister's root table name. An unmapped type or a missing persister
            // raises ArgumentException instead of returning null.
            var sessionFactory = (ISessionFactoryImplementor)session.SessionFactory;
            var entityName = sessionFactory.TryGetGuessEntityName(type);
            if(String.IsNullOrEmpty(entityName))
            {
                throw new ArgumentException(string.Format("'{0}' not mapped.", type.Name));
            }
            var persister = sessionFactory.TryGetEntityPersister(entityName);
            if(persister == null)
            {
                throw new ArgumentException(string.Format("Can not find persister for {0}", entityName));
            }

            return ((ILockable) persister).RootTableName;
        }
        #endregion

        /// <summary>
        /// A persistent list wrapper that makes a collection persister write every element as a new
        /// row. It is used only by InsertChildItems.
        /// </summary>
        private sealed class StatatelessPersistentListForInsert : NHibernate.Collection.Generic.PersistentGenericList<object>
        {
            public StatatelessPersistentListForInsert(ISessionImplementor session, IList list)
                : base(session, list.Cast<object>().ToList())
            {
            }
            /// <summary>
            /// Returning true for every entry makes InsertRows emit an insert for each element,
            /// whatever its state.
            /// </summary>
            public override bool NeedsInserting(object entry, int i, NHibernate.Type.IType elemType)
            {
                return true;
            }

            /// <summary>
            /// Entities with a Guid Id supply it directly as the row identifier. Other elements
            /// fall back to the base behaviour.
            /// </summary>
            public override object GetIdentifier(object entry, int i)
            {
                if (entry is IWithId<Guid>)
                {
                    return ((IWithId<Guid>) entry).Id;
                }
                return base.GetIdentifier(entry, i);
            }
        }

        /// <summary>
        /// Вставить дочерние коллекции у родительской сущности, используя очередь IStatelessSession
        /// ВНИМАНИЕ! - этот метод не приводит к синхронизации состояния коллекции в родительской сущности и базой данных.
        /// Метод нужно использовать только если у вас есть уверенность, что в коллекции дочерних обьектов для указанного идентификатора родителя на момент вызова, нет ни одного обьекта.
        /// Этот метод следует использовать, строго если у вас установлен constained bi-dir constraint в ХМЛ для свойства.
        /// </summary>
        public static void InsertChildItems(this IStatelessSession session, Type ownerType, Guid ownerId, string collectionFieldName, IList childItems)
        {
            // The collection role is looked up as "<owner full type name>.<field name>". For
            // example, owner "Ns.Order" and field "Items" give the role "Ns.Order.Items", which
            // must be a mapped collection of ownerType.
            var sessionImplementor = session.GetSessionImplementation();
            var factory = sessionImplementor.Factory;
            string qualifiedName = NHibernate.Util.StringHelper.Qualify(ownerType.FullName, collectionFieldName);
            var collectionPersister = factory.GetCollectionPersister(qualifiedName);

            var coll = new StatatelessPersistentListForInsert(sessionImplementor, childItems);
            // Writes one row per child for ownerId directly through the persister. The owner
            // entity's in-memory collection is not changed by this call.
            collectionPersister.InsertRows(coll, ownerId, sessionImplementor);
        }

        /// <summary>
        /// The choice between Update and Insert rests only on whether item.Id is in the
        /// caller-supplied existingIds. The database is not queried, so that set must reflect the
        /// current rows.
        /// </summary>
        public static void InsertOrUpdate<T>(this IStatelessSession session, ICollection<Guid> existingIds, T item) where T: BaseEntity
        {
            if (existingIds.Contains(item.Id))
            {
                session.Update(item);
            }
            else
            {
                session.Insert(item);
            }
        }

    }
}
