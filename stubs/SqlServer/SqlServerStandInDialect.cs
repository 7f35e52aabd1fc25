// Stand-in for Microsoft SQL Server running on PostgreSQL: the dialect for the SQL that
// NHibernate itself generates (DDL from the mappings, criteria, HQL).
using NHibernate;
using NHibernate.Dialect;
using NHibernate.Dialect.Function;

namespace Brarovo.Card.Stubs.SqlServer
{
    /// <summary>
    /// PostgreSQL dialect with the SQL Server functions the project's HQL uses.
    /// </summary>
    public class SqlServerStandInDialect : PostgreSQL83Dialect
    {
        public SqlServerStandInDialect()
        {
            RegisterFunction("getdate", new NoArgSQLFunction("getdate", NHibernateUtil.DateTime, true));
            RegisterFunction("newid", new NoArgSQLFunction("newid", NHibernateUtil.Guid, true));
            RegisterFunction("datediff", new StandardSQLFunction("datediff", NHibernateUtil.Int32));
            RegisterFunction("datepart", new StandardSQLFunction("datepart", NHibernateUtil.Int32));
        }
    }
}
