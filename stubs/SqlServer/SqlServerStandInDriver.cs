// Stand-in for Microsoft SQL Server running on PostgreSQL: the NHibernate driver that lets
// the project's T-SQL run on PostgreSQL through Npgsql.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using NHibernate.Driver;
using NHibernate.SqlCommand;
using NHibernate.SqlTypes;
using Environment = NHibernate.Cfg.Environment;

namespace Brarovo.Card.Stubs.SqlServer
{
    /// <summary>
    /// Npgsql driver that rewrites T-SQL idioms (see <see cref="TSqlRewriter"/>) in every
    /// command it generates, and installs the SQL Server functions once per database.
    /// </summary>
    public class SqlServerStandInDriver : NpgsqlDriver
    {
        private string connectionString;

        public override void Configure(IDictionary<string, string> settings)
        {
            base.Configure(settings);
            settings.TryGetValue(Environment.ConnectionString, out connectionString);
        }

        public override DbCommand GenerateCommand(CommandType type, SqlString sqlString, SqlType[] parameterTypes)
        {
            DbCommand command = base.GenerateCommand(type, sqlString, parameterTypes);
            command.CommandText = TSqlRewriter.Rewrite(command.CommandText);
            return command;
        }

        public override void AdjustCommand(DbCommand command)
        {
            SqlServerStandInFunctions.EnsureInstalled(command.Connection, connectionString);
            base.AdjustCommand(command);
        }
    }
}
