/*
 * Tests the schema upgrade manager of the card data layer against a real database. The areas
 * covered are table and column detection in the live schema, upgrade script generation, the single
 * version row, dropping the schema and closing the session factory. Most tests use one data layer
 * per test instance, reach the manager through a property and open raw connections from it. One
 * test instead builds its own data layer over a new database and hand-creates an older, partial
 * schema. It then checks that schema creation fills in what is missing while the existing rows
 * survive.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using Brarovo.Card.Domain.DAL;
using Brarovo.Card.Hibernate;
using Brarovo.Card.Hibernate.DAL;
using Xunit;

namespace Brarovo.Card.Tests
{
    public class UpgradesManagerTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets a freshly created
        /// layer.
        /// </summary>
        private readonly CardDataLayer layer = CardDb.Create();

        private HibernateUpgradesManager Manager
        {
            get { return layer.UpgradesManager; }
        }

        /// <summary>
        /// Returns an already opened connection; the caller owns it and must dispose it.
        /// </summary>
        private IDbConnection Open()
        {
            var connection = Manager.GetConnection();
            connection.Open();
            return connection;
        }

        private int Count(string table)
        {
            // The table name is concatenated straight into the SQL, so only fixed names are
            // passed. The count is read as an int inside a transaction.
            return layer.SessionManager.CallTransacted(s => s.CreateSQLQuery("select count(*) from " + table).UniqueResult<int>());
        }

        /// <summary>
        /// Implements IDbConnection through DispatchProxy with every member returning null, so the
        /// manager receives a connection of a type it does not accept.
        /// </summary>
        public class NotDbConnection : DispatchProxy
        {
            protected override object Invoke(MethodInfo method, object[] args)
            {
                return null;
            }
        }

        [Fact]
        public void OlderSchemaGetsTheMissingVersionColumnsTablesAndColumnsKeepingItsRows()
        {
            var old = new CardDataLayer(CardDb.NewDatabase());
            var id = Guid.NewGuid();
            using (var connection = old.UpgradesManager.GetConnection())
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // The old schema lacks DBVersion.InstanceName, Service.IsFinancial and the
                    // ServiceRequest table. It also holds one version row, one executed script and
                    // one service so their survival can be checked.
                    command.CommandText = "create table DBVersion (Id uuid primary key, ImportedRevision bigint);" +
                        "create table ExecutedScripts (DBVersionId uuid, Script varchar(255));" +
                        "create table Service (Id uuid primary key, Name varchar(255));" +
                        "insert into DBVersion (Id) values ('" + id + "'); insert into ExecutedScripts values ('" + id + "', 's1');" +
                        "insert into Service values ('" + Guid.NewGuid() + "', 's')";
                    command.ExecuteNonQuery();
                }
            }

            // CreateSchema must upgrade the existing tables in place; the asserts below would fail
            // if it recreated them and lost the rows.
            old.CreateSchema();

            var version = old.UpgradesManager.GetOrCreateDbVersion();
            Assert.Equal(id, version.Id);
            Assert.Equal(new[] { "s1" }, version.ExecutedScripts);
            Assert.Equal("s", old.Repositories.Service.GetAll().Single().Name);
            using (var connection = old.UpgradesManager.GetConnection())
            {
                connection.Open();
                Assert.True(old.UpgradesManager.ColumnExists("DBVersion", "InstanceName", connection));
                Assert.True(old.UpgradesManager.ColumnExists("Service", "IsFinancial", connection));
                Assert.True(old.UpgradesManager.TableExists("ServiceRequest", connection));
                // Once the upgrade has run, the live schema matches the mapping and nothing
                // remains to generate.
                Assert.Empty(old.UpgradesManager.GenerateSchemaUpgradeScripts(connection));
            }
        }

        [Fact]
        public void TableAndColumnExistsSeeTheLiveSchemaAndRejectBadArguments()
        {
            using (var connection = Open())
            {
                Assert.True(Manager.TableExists("CounterType", connection));
                Assert.False(Manager.TableExists("Nothing", connection));
                Assert.True(Manager.ColumnExists("CounterType", "IsTextValue", connection));
                Assert.False(Manager.ColumnExists("CounterType", "Nothing", connection));
                Assert.False(Manager.ColumnExists("Nothing", "Id", connection));

                // Each null argument must be reported under its own parameter name, checked for
                // both methods.
                Assert.Equal("tableName", Assert.Throws<ArgumentNullException>(() => Manager.TableExists(null, connection)).ParamName);
                Assert.Equal("connection", Assert.Throws<ArgumentNullException>(() => Manager.TableExists("Service", null)).ParamName);
                Assert.Equal("tableName", Assert.Throws<ArgumentNullException>(() => Manager.ColumnExists(null, "Id", connection)).ParamName);
                Assert.Equal("columnName", Assert.Throws<ArgumentNullException>(() => Manager.ColumnExists("Service", null, connection)).ParamName);
                Assert.Equal("connection", Assert.Throws<ArgumentNullException>(() => Manager.ColumnExists("Service", "Id", null)).ParamName);
            }
            // Null arguments and a connection of the wrong type are told apart: the latter must
            // raise a plain ArgumentException.
            var notDb = DispatchProxy.Create<IDbConnection, NotDbConnection>();
            Assert.Throws<ArgumentException>(() => Manager.TableExists("Service", notDb));
            Assert.Throws<ArgumentException>(() => Manager.ColumnExists("Service", "Id", notDb));
        }

        [Fact]
        public void UpgradeScriptsAreTheFullCreationOnAFreshDbAndDropSchemaDropsTheTables()
        {
            using (var connection = Open())
            {
                // On an up-to-date schema the generator yields nothing.
                Assert.Empty(Manager.GenerateSchemaUpgradeScripts(connection));
                // This static flag switches the generator to full creation scripts. It is reset in
                // finally so later tests see the default even if an assert fails.
                DbInitializer.FreshDbCreated = true;
                try
                {
                    var scripts = Manager.GenerateSchemaUpgradeScripts(connection);
                    // The fresh-database output contains 28 create table statements.
                    Assert.Equal(28, scripts.Count(s => s.StartsWith("create table ")));
                    Assert.Contains("create table ServiceType (Id uuid not null, Revision int8, IsDeleted boolean, WhenDeleted timestamp, " +
                                    "Name varchar(255), primary key nonclustered (Id))", scripts);
                }
                finally
                {
                    DbInitializer.FreshDbCreated = false;
                }
            }

            // Called after the connection above is disposed; the reopened connection must then see
            // none of the tables.
            Manager.DropSchema();

            using (var connection = Open())
            {
                Assert.False(Manager.TableExists("Service", connection));
                Assert.False(Manager.TableExists("DBVersion", connection));
                Assert.False(Manager.TableExists("ClientNotificationPeriod", connection));
            }
        }

        [Fact]
        public void GetOrCreateDbVersionCreatesTheRowOnce()
        {
            // Emptying the table forces the first call to create the row and the second to read
            // that same row back.
            layer.SessionManager.ExecuteNativeUpdate("delete from DBVersion");

            var first = Manager.GetOrCreateDbVersion();
            var second = Manager.GetOrCreateDbVersion();

            Assert.Equal(first.Id, second.Id);
            Assert.Equal(1, Count("DBVersion"));
        }

        [Fact]
        public void UpgradeFinishedClosesTheFactoryUnlessKept()
        {
            // With the default setting, finishing an upgrade leaves the factory open.
            Manager.UpgradeFinished();
            Assert.False(layer.SessionFactory.IsClosed);

            // The switch is non-public, so it is set through reflection.
            typeof(HibernateUpgradesManager).GetProperty("KeepFactoryAfterUpgrade", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(Manager, false);
            Manager.UpgradeFinished();

            Assert.True(layer.SessionFactory.IsClosed);
        }
    }
}
