/*
 * Checks the plumbing under the repositories: revision stamping per transaction, and which server
 * type stamps at all. It also checks how loaded entities receive the entities manager and service
 * listeners, how child rows take their owner's revision, and two stateless-session helpers for
 * bulk writes. Each test builds its own layer, some with a non-default server type or listener
 * list, writes through repositories or a stateless session, and reads back to compare.
 * EntitiesUpdateContext.Instance is read after a transaction, and inside one, to show the revision
 * it holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Hibernate;
using Xunit;

namespace Brarovo.Card.Tests
{
    public class InfrastructureTests
    {
        [Fact]
        public void EachTransactionStampsItsOwnRevisionAndGetByRevisionReturnsWhatChangedAfter()
        {
            var layer = CardDb.Create();
            var servers = layer.Repositories.RegisteredServer;
            RegisteredServer a = null, b = null;
            // Both adds share one transaction, so b carries the same revision as a.
            layer.SessionManager.RunTransacted(() =>
            {
                a = servers.Add(new RegisteredServer { InstanceName = "a" });
                b = servers.Add(new RegisteredServer { InstanceName = "b" });
            });
            var first = a.Revision;
            a.InstanceName = "a2";
            // This Update runs in its own transaction and stamps a revision above first.
            servers.Update(a);

            Assert.True(first > 0);
            Assert.Equal(first, b.Revision);
            Assert.True(a.Revision > first);
            // Once the transactions are over, the shared context holds revision 0 again.
            Assert.Equal(0, EntitiesUpdateContext.Instance.Revision);
            // GetByRevision(first) returns only rows stamped above first, which leaves only a2
            // with its new revision. first - 1 also returns b, giving 2.
            Assert.Equal(new[] { "a2:" + a.Revision }, servers.GetByRevision(first).Select(s => s.InstanceName + ":" + s.Revision));
            Assert.Equal(2, servers.GetByRevision(first - 1).Count);
            Assert.Equal(new Dictionary<Guid, long> { { a.Id, a.Revision } }, servers.GetIdsByRevision<RegisteredServer>(first));
            // No row is newer than a's latest revision, so the answer is null.
            Assert.Null(servers.GetIdsByRevision<RegisteredServer>(a.Revision));
        }

        [Fact]
        public void OtherServerTypesStampNoRevision()
        {
            // A layer built for ProcessingServer stamps nothing. The context stays 0 inside the
            // transaction, and both the entity and the table maximum stay 0.
            var layer = CardDb.Create(ServerType.ProcessingServer);
            var inside = -1L;
            RegisteredServer server = null;
            layer.SessionManager.RunTransacted(() =>
            {
                inside = EntitiesUpdateContext.Instance.Revision;
                server = layer.Repositories.RegisteredServer.Add(new RegisteredServer { InstanceName = "a" });
            });

            Assert.Equal(0, inside);
            Assert.Equal(0, server.Revision);
            Assert.Equal(0, layer.Repositories.RegisteredServer.GetMaxRevision());
        }

        [Fact]
        public void LoadedEntityIsSavedAndGetsTheManagerAndServiceListeners()
        {
            var listeners = new List<IServiceListener>();
            // Built directly rather than through CardDb.Create, so this test holds its own
            // listener list; CreateSchema must run before any write.
            var layer = new CardDataLayer(CardDb.NewDatabase(), ServerType.CardServer, null, listeners);
            layer.CreateSchema();
            var id = TestData.Service(layer, "s", TestData.Group(layer, "g")).Id;

            var service = layer.Repositories.Service.GetById(id);

            // The loaded service holds the very list passed to the layer, not an equal one.
            Assert.Same(listeners, service.Listeners);
            Assert.Same(layer.EntitiesManager, service.EntitiesManager);
            // The interceptor treats the loaded instance as saved. A new instance with the same Id
            // counts as transient, so an Id alone does not make an entity saved.
            Assert.False(layer.Interceptor.IsTransient(service));
            Assert.True(layer.Interceptor.IsTransient(new Service { Id = id }));
        }

        [Fact]
        public void NewChildrenInsertedWithTheirOwnerCountAsSavedAndCarryItsRevision()
        {
            var layer = CardDb.Create();
            var type = layer.Repositories.CounterType.Add(new CounterType { Name = "t" });
            var organization = layer.Repositories.Organization.Add(TestData.WithCounters(new Organization { Name = "o" }, type, type));
            organization.Name = "o2";
            // The children were inserted together with their owner. This Update goes through only
            // if they now count as saved, and it stamps a new revision.
            layer.Repositories.Organization.Update(organization);

            var stored = layer.Repositories.Organization.GetById(organization.Id);
            Assert.Equal("o2", stored.Name);
            // The stored child counter carries the owner's revision from that Update.
            Assert.Equal(organization.Revision, stored.Counters.Single().Revision);
            Assert.Single(stored.Accounts.Single().Counters);
        }

        [Fact]
        public void InsertChildItemsWritesTheCollectionRowsOfTheOwner()
        {
            var layer = CardDb.Create();
            var client = layer.Repositories.Client.Add(new Client { Name = "c" });
            using (var session = layer.SessionManager.GetStatelessSession())
            using (var transaction = session.BeginTransaction())
            {
                // Rows are written for the named collection of the Client with this Id. Nothing is
                // stored until the Commit below.
                session.InsertChildItems(typeof(Client), client.Id, "NotificationPeriods", new List<IntervalType> { IntervalType.Month, IntervalType.Week });
                transaction.Commit();
            }

            var periods = layer.Repositories.Client.GetById(client.Id).NotificationPeriods;

            // Sorting by enum value puts Week before Month, so the read-back matches whatever
            // order the rows were inserted in.
            Assert.Equal(new[] { IntervalType.Week, IntervalType.Month }, periods.OrderBy(p => p));
        }

        [Fact]
        public void InsertOrUpdateInsertsUnknownIdsAndUpdatesKnownOnes()
        {
            var layer = CardDb.Create();
            var servers = layer.Repositories.RegisteredServer;
            var known = servers.Add(new RegisteredServer { InstanceName = "a" });
            known.InstanceName = "a2";
            var fresh = new RegisteredServer { Id = Guid.NewGuid(), InstanceName = "b" };
            using (var session = layer.SessionManager.GetStatelessSession())
            using (var transaction = session.BeginTransaction())
            {
                // known.Id is in the list of known ids, so known is updated to "a2".
                session.InsertOrUpdate(new[] { known.Id }, known);
                // fresh's Id is not in the list, so it is inserted with its given Id.
                session.InsertOrUpdate(new[] { known.Id }, fresh);
                transaction.Commit();
            }

            Assert.Equal(new[] { "a2", "b" }, servers.GetAll().Select(s => s.InstanceName).OrderBy(n => n));
            using (var session = layer.SessionManager.GetStatelessSession())
            {
                // With an empty list the existing Id counts as unknown, and the call throws.
                Assert.ThrowsAny<Exception>(() => session.InsertOrUpdate(new Guid[0], known));
            }
        }
    }
}
