/*
 * Checks how SessionManager shares and separates sessions and transactions. Nested CallTransacted
 * calls join the session of an enclosing RunTransacted, while CallInNewTransaction opens its own
 * session that commits independently. Native SQL and query-language updates take effect at once,
 * and a stateless session writes rows without giving them a revision.
 */
using System;
using System.Linq;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Hibernate;
using Xunit;

namespace Brarovo.Card.Tests
{
    public class SessionManagerTests
    {
        private readonly CardDataLayer layer = CardDb.Create();

        /// <summary>
        /// Reads through the repository after the tests' transactions have ended, so it sees only
        /// committed rows and returns null when the row is absent.
        /// </summary>
        private ServiceType Get(Guid id)
        {
            return layer.Repositories.GetRepository<ServiceType>().TryGetById(id);
        }

        [Fact]
        public void NestedCallsShareOneTransactionAndANewTransactionCommitsAlone()
        {
            var manager = layer.SessionManager;
            var inner = new ServiceType { Id = Guid.NewGuid(), Name = "inner" };
            var separate = new ServiceType { Id = Guid.NewGuid(), Name = "separate" };
            // The exception thrown at the end of the outer callback makes RunTransacted roll back
            // and rethrow, which Assert.Throws expects.
            Assert.Throws<InvalidOperationException>(() => manager.RunTransacted(outer =>
            {
                var joined = manager.CallTransacted(session =>
                {
                    session.Save(inner);
                    return session;
                });
                // A nested CallTransacted hands its callback the same session as the enclosing
                // call.
                Assert.Same(outer, joined);
                Assert.NotNull(outer.Get<ServiceType>(inner.Id));
                // CallInNewTransaction gets a different session whose work commits on its own,
                // before the outer transaction fails.
                var other = manager.CallInNewTransaction(session =>
                {
                    session.Save(separate);
                    return session;
                });
                Assert.NotSame(outer, other);
                throw new InvalidOperationException();
            }));

            // inner was rolled back with the outer transaction, while separate survived the
            // failure.
            Assert.Null(Get(inner.Id));
            Assert.NotNull(Get(separate.Id));
        }

        [Fact]
        public void NativeAndHqlUpdatesRunInTheirTransaction()
        {
            var servers = layer.Repositories.RegisteredServer;
            var server = servers.Add(new RegisteredServer { InstanceName = "a" });
            // Positional ? parameters are bound in order: "b" to InstanceName, then the server id.
            layer.SessionManager.ExecuteNativeUpdate("update RegisteredServer set InstanceName = ? where Id = ?", "b", server.Id);
            Assert.Equal("b", servers.GetById(server.Id).InstanceName);
            // ExecuteUpdate takes query text with no parameters, and its change is visible to the
            // next repository read.
            layer.SessionManager.ExecuteUpdate("update RegisteredServer set InstanceName = 'c' where InstanceName = 'b'");
            Assert.Equal("c", servers.GetById(server.Id).InstanceName);
        }

        [Fact]
        public void StatelessSessionWritesOutsideTheThreadTransaction()
        {
            var type = new ServiceType { Id = Guid.NewGuid(), Name = "stateless" };
            // The stateless session has its own transaction, committed explicitly before the read
            // below.
            using (var session = layer.SessionManager.GetStatelessSession())
            using (var transaction = session.BeginTransaction())
            {
                session.Insert(type);
                transaction.Commit();
            }
            Assert.Equal("stateless", Get(type.Id).Name);
            // GetMaxRevision still reads 0 after the insert, so rows written this way get no
            // revision number.
            Assert.Equal(0, layer.SessionManager.GetMaxRevision<ServiceType>());
        }
    }
}
