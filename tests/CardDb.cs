/*
 * Gives each test its own data layer on a new, empty PostgreSQL database. NewDatabase creates a
 * database named after the process and a counter, and returns a connection string for it. Create
 * builds a CardDataLayer over that string and creates its schema. The assembly attribute makes
 * xUnit run tests one at a time.
 */
using System;
using Brarovo.Card.Hibernate;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Card.Tests
{
    /// <summary>
    /// A data layer built by the start on a new, empty database of the server that CARD_DB names.
    /// </summary>
    public class CardDb
    {
        /// <summary>
        /// Counts the databases made in this process, so the fourth call in process 4242 creates
        /// card_test_4242_4.
        /// </summary>
        private static int counter;

        public CardDb()
        {
            Layer = Create();
        }

        public CardDataLayer Layer { get; private set; }

        public static string NewDatabase()
        {
            var connectionString = Environment.GetEnvironmentVariable("CARD_DB");
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new InvalidOperationException("CARD_DB is not set; start stubs/SqlServer/start-postgres (see README.md).");
            }
            var builder = new NpgsqlConnectionStringBuilder(connectionString);
            // Each database keeps its own pool; drop the idle connections of the earlier ones.
            NpgsqlConnection.ClearAllPools();
            builder.Database = string.Format("card_test_{0}_{1}", Environment.ProcessId, ++counter);
            // Connects to the database CARD_DB names, because the new database doesn't exist yet.
            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "create database " + builder.Database;
                    command.ExecuteNonQuery();
                }
            }
            return builder.ConnectionString;
        }

        public static CardDataLayer Create(Domain.BO.ServerType serverType = Domain.BO.ServerType.CardServer, TimeSpan? cacheLifetime = null)
        {
            var layer = new CardDataLayer(NewDatabase(), serverType, cacheLifetime);
            // Creates the tables on the empty database so that tests can store data at once.
            layer.CreateSchema();
            return layer;
        }
    }
}
