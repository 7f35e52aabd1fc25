// Stand-in for Microsoft SQL Server running on PostgreSQL: the SQL Server functions and
// operators the project's T-SQL uses, installed once per database.
using System.Collections.Concurrent;
using System.Data.Common;
using Npgsql;

namespace Brarovo.Card.Stubs.SqlServer
{
    /// <summary>
    /// Installs getdate(), newid(), datediff(unit, a, b), datepart(unit, x) and the
    /// boolean-to-integer comparisons in a PostgreSQL database, once per database.
    /// </summary>
    public static class SqlServerStandInFunctions
    {
        private static readonly ConcurrentDictionary<string, bool> Installed = new ConcurrentDictionary<string, bool>();

        private static readonly object InstallLock = new object();

        /// <summary>
        /// The install script: each statement may be run again.
        /// </summary>
        public const string Script = @"
create or replace function getdate() returns timestamp language sql stable
    as $f$ select statement_timestamp()::timestamp $f$;
create or replace function newid() returns uuid language sql volatile
    as $f$ select gen_random_uuid() $f$;
create or replace function datediff(unit text, startdate timestamp, enddate timestamp) returns integer language sql immutable
    as $f$ select (case
        when unit in ('year', 'yy', 'yyyy') then date_part('year', enddate) - date_part('year', startdate)
        when unit in ('quarter', 'qq', 'q') then (date_part('year', enddate) - date_part('year', startdate)) * 4 + date_part('quarter', enddate) - date_part('quarter', startdate)
        when unit in ('month', 'mm', 'm') then (date_part('year', enddate) - date_part('year', startdate)) * 12 + date_part('month', enddate) - date_part('month', startdate)
        when unit in ('day', 'dd', 'd', 'dayofyear', 'dy', 'y') then enddate::date - startdate::date
        when unit in ('week', 'wk', 'ww') then ((enddate::date - extract(dow from enddate)::int) - (startdate::date - extract(dow from startdate)::int)) / 7
        when unit in ('hour', 'hh') then (extract(epoch from date_trunc('hour', enddate)) - extract(epoch from date_trunc('hour', startdate))) / 3600
        when unit in ('minute', 'mi', 'n') then (extract(epoch from date_trunc('minute', enddate)) - extract(epoch from date_trunc('minute', startdate))) / 60
        when unit in ('second', 'ss', 's') then extract(epoch from date_trunc('second', enddate)) - extract(epoch from date_trunc('second', startdate))
        when unit in ('millisecond', 'ms') then extract(epoch from date_trunc('milliseconds', enddate)) * 1000 - extract(epoch from date_trunc('milliseconds', startdate)) * 1000
        end)::integer $f$;
create or replace function datediff(unit text, startdate timestamptz, enddate timestamptz) returns integer language sql stable
    as $f$ select datediff(unit, startdate::timestamp, enddate::timestamp) $f$;
create or replace function datepart(unit text, value timestamp) returns integer language sql immutable
    as $f$ select (case
        when unit in ('year', 'yy', 'yyyy') then date_part('year', value)
        when unit in ('quarter', 'qq', 'q') then date_part('quarter', value)
        when unit in ('month', 'mm', 'm') then date_part('month', value)
        when unit in ('dayofyear', 'dy', 'y') then date_part('doy', value)
        when unit in ('day', 'dd', 'd') then date_part('day', value)
        when unit in ('week', 'wk', 'ww') then date_part('week', value)
        when unit in ('weekday', 'dw') then date_part('dow', value) + 1
        when unit in ('hour', 'hh') then date_part('hour', value)
        when unit in ('minute', 'mi', 'n') then date_part('minute', value)
        when unit in ('second', 'ss', 's') then floor(date_part('second', value))
        when unit in ('millisecond', 'ms') then floor(date_part('milliseconds', value))::integer % 1000
        end)::integer $f$;
create or replace function datepart(unit text, value timestamptz) returns integer language sql stable
    as $f$ select datepart(unit, value::timestamp) $f$;
create or replace function boolean_eq_integer(boolean, integer) returns boolean language sql immutable
    as $f$ select $1 = ($2 <> 0) $f$;
create or replace function boolean_ne_integer(boolean, integer) returns boolean language sql immutable
    as $f$ select $1 <> ($2 <> 0) $f$;
create or replace function integer_eq_boolean(integer, boolean) returns boolean language sql immutable
    as $f$ select ($1 <> 0) = $2 $f$;
create or replace function integer_ne_boolean(integer, boolean) returns boolean language sql immutable
    as $f$ select ($1 <> 0) <> $2 $f$;
do $f$
begin
    if not exists (select 1 from pg_operator where oprname = '=' and oprleft = 'boolean'::regtype and oprright = 'integer'::regtype) then
        create operator = (leftarg = boolean, rightarg = integer, function = boolean_eq_integer);
    end if;
    if not exists (select 1 from pg_operator where oprname = '<>' and oprleft = 'boolean'::regtype and oprright = 'integer'::regtype) then
        create operator <> (leftarg = boolean, rightarg = integer, function = boolean_ne_integer);
    end if;
    if not exists (select 1 from pg_operator where oprname = '=' and oprleft = 'integer'::regtype and oprright = 'boolean'::regtype) then
        create operator = (leftarg = integer, rightarg = boolean, function = integer_eq_boolean);
    end if;
    if not exists (select 1 from pg_operator where oprname = '<>' and oprleft = 'integer'::regtype and oprright = 'boolean'::regtype) then
        create operator <> (leftarg = integer, rightarg = boolean, function = integer_ne_boolean);
    end if;
end
$f$;
";

        /// <summary>
        /// Runs <see cref="Script"/> once per database, through a new connection when the
        /// connection string is known (so that a rolled back transaction cannot undo it),
        /// otherwise on the given open connection.
        /// </summary>
        public static void EnsureInstalled(DbConnection connection, string connectionString)
        {
            if (connection == null)
            {
                return;
            }
            string key = connection.DataSource + "/" + connection.Database;
            if (Installed.ContainsKey(key))
            {
                return;
            }
            lock (InstallLock)
            {
                if (Installed.ContainsKey(key))
                {
                    return;
                }
                if (!string.IsNullOrEmpty(connectionString))
                {
                    using (NpgsqlConnection own = new NpgsqlConnection(connectionString))
                    {
                        own.Open();
                        Run(own);
                    }
                }
                else
                {
                    Run(connection);
                }
                Installed[key] = true;
            }
        }

        private static void Run(DbConnection connection)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                // In the script, datepart(week, x) returns PostgreSQL's ISO week number, unlike
                // SQL Server, whose week 1 is the week holding January 1. Units are matched in
                // lower case only, and any unit outside the listed names makes datediff and
                // datepart return null. SQL Server instead ignores the unit's case and rejects an
                // unknown unit.
                command.CommandText = Script;
                command.ExecuteNonQuery();
            }
        }
    }
}
