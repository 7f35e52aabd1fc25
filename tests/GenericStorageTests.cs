/*
 * Runs the generic repository from the data layer's repository factory against a layer built per
 * test, with ServiceType as the entity in most tests. Each test writes rows and then reads them
 * back through other repository members. This shows how inserts, updates, removals, existence
 * checks, block queries, singleton lookup, revision selection and external-id uniqueness behave.
 * Later steps inside a test read what earlier steps wrote, so the order of calls within a test
 * matters.
 */
using System;
using System.Linq;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.DAL;
using Brarovo.Card.Domain.Exceptions;
using Brarovo.Card.Hibernate;
using Xunit;

namespace Brarovo.Card.Tests
{
    /// <summary>
    /// Generic entity storage through HibernateRepositoryFactory.GetRepository and the members every
    /// repository inherits.
    /// </summary>
    public class GenericStorageTests
    {
        /// <summary>
        /// xUnit constructs the class once per test, so each test gets its own layer. Assertions
        /// over whole tables, such as GetAll holding exactly "b" and "c", rely on that layer
        /// starting with no ServiceType rows.
        /// </summary>
        private readonly CardDataLayer layer = CardDb.Create();

        /// <summary>
        /// Each access asks the factory again rather than caching. The tests only rely on every
        /// call giving a repository over the same layer.
        /// </summary>
        private IRepository<ServiceType> Types
        {
            get { return layer.Repositories.GetRepository<ServiceType>(); }
        }

        [Fact]
        public void AddUpdateGetAndRemove()
        {
            // Add returns the stored entity, and its Id drives every later lookup.
            var type = Types.Add(new ServiceType { Name = "Bonus" });
            type.Name = "Discount";
            Types.Update(type);
            Assert.Equal("Discount", Types.GetById(type.Id).Name);

            // Remove is given an entity freshly loaded by GetById. Afterwards the two lookups part
            // ways: TryGetById answers null, while GetById throws DataAccessException.
            Types.Remove(Types.GetById(type.Id));
            Assert.Null(Types.TryGetById(type.Id));
            Assert.Throws<DataAccessException>(() => Types.GetById(type.Id));
        }

        [Fact]
        public void SaveOrUpdateInsertsUnderEmptyOrUnknownIdAndUpdatesAnExistingRow()
        {
            // An entity with no Id is inserted and gets a non-empty Id, as the first assertion
            // checks.
            var fresh = Types.SaveOrUpdate(new ServiceType { Name = "a" });
            var givenId = Guid.NewGuid();
            // A Guid the table has never seen also leads to an insert, and the row keeps that
            // given Id, as GetById(givenId) shows.
            Types.SaveOrUpdate(new ServiceType { Id = givenId, Name = "b" });
            fresh.Name = "c";
            // The same instance now has a known Id, so this call updates it instead of adding a
            // third row. GetAll then yields "b" and "c" but no "a".
            Types.SaveOrUpdate(fresh);

            Assert.NotEqual(Guid.Empty, fresh.Id);
            Assert.Equal("b", Types.GetById(givenId).Name);
            Assert.Equal(new[] { "b", "c" }, Types.GetAll().Select(t => t.Name).OrderBy(n => n));
        }

        [Fact]
        public void AddInNewTransactionStaysWhenTheOuterTransactionRollsBack()
        {
            var kept = new ServiceType { Name = "kept" };
            var lost = new ServiceType { Name = "lost" };
            // RunTransacted passes the delegate's exception on, which is what Assert.Throws
            // catches, and the outer transaction is rolled back.
            Assert.Throws<InvalidOperationException>(() => layer.SessionManager.RunTransacted(() =>
            {
                // AddInNewTransaction commits on its own, so kept survives the rollback. lost was
                // added in the outer transaction and goes with it.
                Types.AddInNewTransaction(kept);
                Types.Add(lost);
                throw new InvalidOperationException();
            }));

            // kept.Id is read from the instance that was passed in, so the adds set the Id on the
            // given object.
            Assert.NotNull(Types.TryGetById(kept.Id));
            Assert.Null(Types.TryGetById(lost.Id));
        }

        [Fact]
        public void ExistsAndExistingIdsLookAtRowsDeletedOrNot()
        {
            var live = Types.Add(new ServiceType { Name = "live" });
            // A row flagged IsDeleted is still a row. Exists and GetExistingIds count it, while
            // GetAll hides it unless passed true.
            var deleted = Types.Add(new ServiceType { Name = "deleted", IsDeleted = true });
            var unknown = Guid.NewGuid();

            // The probe carries only the Id of the live row and no name, so Exists judges by Id.
            Assert.True(Types.Exists(new ServiceType { Id = live.Id }));
            Assert.False(Types.Exists(typeof(ServiceType), unknown));
            // The type argument, not the repository's own entity type, picks the table: the
            // ServiceType repository finds an Organization row.
            Assert.True(Types.Exists(typeof(Organization), TestData.Organization(layer, "o").Id));
            Assert.Equal(new[] { "live" }, Types.GetAll().Select(t => t.Name));
            Assert.Equal(2, Types.GetAll(true).Count);
            // Of three ids, the live and the deleted one are found, and the random one is not,
            // giving 2.
            Assert.Equal(2, Types.GetExistingIds(new[] { live.Id, deleted.Id, unknown }).Count);
        }

        [Fact]
        public void GetAllByIdsQueriesInBlocksAndLeavesOutDeletedAndUnknownIds()
        {
            // With a block size of 2, the seven ids below are queried in blocks of 2, 2, 2 and 1.
            // The counts must match a single query.
            layer.SessionManager.MaxBlockSize = 2;
            var ids = Enumerable.Range(0, 5).Select(i => Types.Add(new ServiceType { Name = "t" + i }).Id).ToList();
            var deleted = Types.Add(new ServiceType { Name = "deleted", IsDeleted = true });
            ids.Add(deleted.Id);
            ids.Add(Guid.NewGuid());

            // Seven ids give five: the five live rows, while the deleted row is hidden and the
            // random Guid matches nothing. Passing true adds the deleted row, giving 6.
            Assert.Equal(5, Types.GetAllByIds(ids).Count);
            Assert.Equal(6, Types.GetAllByIds(ids, true).Count);
            // Names are matched against the list. "deleted" matches only a row flagged IsDeleted,
            // which is left out, so t1 and t3 remain.
            Assert.Equal(new[] { "t1", "t3" },
                Types.GetAllByPropertiesList("Name", new[] { "t1", "t3", "deleted" }).Select(t => t.Name).OrderBy(n => n));

            // joined to a transaction, the session it clears keeps the caller's pending insert and change
            var added = new ServiceType { Name = "added" };
            layer.SessionManager.RunTransacted(session =>
            {
                // The change is made only on the session's tracked instance, with no Update call.
                // It reaches the database only if it is flushed before the session is cleared.
                session.Get<ServiceType>(ids[0]).Name = "changed";
                Types.Add(added);
                // The random Guid finds no organization. The call is here for the session clearing
                // it does inside the caller's transaction.
                layer.Repositories.Organization.GetAllByIds(new[] { Guid.NewGuid() });
            });
            Assert.Equal("changed", Types.GetById(ids[0]).Name);
            Assert.NotNull(Types.TryGetById(added.Id));
        }

        [Fact]
        public void TryGetSingletonGivesNullOneRowOrFailsOnTwo()
        {
            // SystemServicesRegister is read as a table of at most one row.
            var registers = layer.Repositories.GetRepository<SystemServicesRegister>();
            Assert.Null(registers.TryGetSingleton());
            var register = registers.Add(new SystemServicesRegister());
            Assert.Equal(register.Id, registers.TryGetSingleton().Id);
            registers.Add(new SystemServicesRegister());
            // With two rows TryGetSingleton throws DataAccessException rather than picking one.
            Assert.Throws<DataAccessException>(() => registers.TryGetSingleton());
        }

        [Fact]
        public void RevisionsSelectWhatChangedAfterAGivenRevision()
        {
            Types.Add(new ServiceType { Name = "before" });
            // The marker equals the revision of "before", so GetByRevision(revision) leaves
            // "before" out: only later revisions count.
            var revision = Types.GetMaxRevision();
            var after = Types.Add(new ServiceType { Name = "after" });

            Assert.Equal(after.Revision, Types.GetMaxRevision());
            Assert.Equal(new[] { "after" }, Types.GetByRevision(revision).Select(t => t.Name));
            // GetIdsByRevision maps each changed Id to its revision.
            Assert.Equal(after.Revision, Types.GetIdsByRevision<ServiceType>(revision)[after.Id]);
            // When nothing is newer than the given revision the result is null, not an empty
            // dictionary.
            Assert.Null(Types.GetIdsByRevision<ServiceType>(after.Revision));
        }

        [Fact]
        public void ExternalIdsAndUniquePropertiesAreCheckedAmongLiveRows()
        {
            var organizations = layer.Repositories.GetRepository<Organization>();
            var first = organizations.Add(new Organization { Name = "A", ExternalId = "one" });
            organizations.Add(new Organization { Name = "B", ExternalId = "two" });
            // Two live rows now share "two", and the deleted row below holds "gone".
            organizations.Add(new Organization { Name = "C", ExternalId = "two" });
            organizations.Add(new Organization { Name = "D", ExternalId = "gone", IsDeleted = true });

            Assert.Equal(first.Id, organizations.GetUniqueByExternalId<Organization>("one").Id);
            // Duplicates among live rows give BusinessProcessException. An ExternalId held only by
            // a deleted row gives DataAccessException, as if there were no row.
            Assert.Throws<BusinessProcessException>(() => organizations.GetUniqueByExternalId<Organization>("two"));
            Assert.Throws<DataAccessException>(() => organizations.GetUniqueByExternalId<Organization>("gone"));
            Assert.True(organizations.ExistsWithExternalId<Organization>("two"));
            Assert.False(organizations.ExistsWithExternalId<Organization>("gone"));
            // An entity does not clash with its own row: first is unique with "one", while a new
            // instance carrying "one" is not.
            Assert.True(organizations.IsUniqueWithExternalId(first));
            Assert.False(organizations.IsUniqueWithExternalId(new Organization { ExternalId = "one" }));
            // "D" is used only by a deleted row, so it counts as free, while "A" is taken.
            Assert.True(organizations.IsUniqueWithProperty(new Organization(), "Name", "D"));
            Assert.False(organizations.IsUniqueWithProperty(new Organization(), "Name", "A"));
        }

        [Fact]
        public void AccessorRepositoryStoresPlainAccessors()
        {
            // The named Accessor repository and the generic one read the same rows.
            var accessor = layer.Repositories.Accessor.Add(new Accessor { ExternalId = "template" });
            Assert.Equal("template", layer.Repositories.GetRepository<Accessor>().GetById(accessor.Id).ExternalId);
        }
    }
}
