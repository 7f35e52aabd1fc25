using System.Collections.Generic;
using System.Data;
using Brarovo.Card.Domain.BO.DB;

namespace Brarovo.Card.Domain.DAL
{
    /// <summary>
    /// Brings a database schema up to the one the program expects.
    /// </summary>
    public abstract class UpgradesManager
    {
        public abstract List<string> GenerateSchemaUpgradeScripts(IDbConnection connection);
        public abstract IDbConnection GetConnection();
        public abstract bool TableExists(string tableName, IDbConnection connection);
        public abstract bool ColumnExists(string tableName, string columnName, IDbConnection connection);
        public abstract void UpgradeFinished();
        public abstract DBVersion GetDbVersion(IDbConnection connection);
        public abstract DBVersion GetOrCreateDbVersion();
        public abstract void DropSchema();
    }

    public static class DbInitializer
    {
        /// <summary>
        /// True while a just created, empty database is being filled: upgrades then get the full
        /// creation script instead of a difference.
        /// </summary>
        public static bool FreshDbCreated { get; set; }
    }
}
