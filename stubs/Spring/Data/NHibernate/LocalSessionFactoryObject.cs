// Stand-in for Spring.NET's Spring.Data.NHibernate.LocalSessionFactoryObject (Spring.Data.NHibernate).

using System;
using System.Data;
using System.Data.Common;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;
using Spring.Data.Common;

namespace Spring.Data.NHibernate
{
    /// <summary>
    /// Holds the NHibernate configuration and the database provider, builds the session factory
    /// from the configuration and drops the mapped schema.
    /// </summary>
    public class LocalSessionFactoryObject
    {
        private readonly object sync = new object();
        private ISessionFactory sessionFactory;

        /// <summary>
        /// Creates the object over a ready configuration (mappings, dialect, driver, connection
        /// string, interceptor) and the provider of connections to the same database.
        /// </summary>
        public LocalSessionFactoryObject(Configuration configuration, IDbProvider dbProvider)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }
            if (dbProvider == null)
            {
                throw new ArgumentNullException("dbProvider");
            }
            Configuration = configuration;
            DbProvider = dbProvider;
        }

        /// <summary>
        /// The NHibernate configuration.
        /// </summary>
        public Configuration Configuration { get; private set; }

        /// <summary>
        /// The provider of connections to the database.
        /// </summary>
        public IDbProvider DbProvider { get; private set; }

        /// <summary>
        /// The session factory, built from the configuration on first use and kept afterwards.
        /// </summary>
        public ISessionFactory SessionFactory
        {
            get
            {
                lock (sync)
                {
                    if (sessionFactory == null)
                    {
                        sessionFactory = Configuration.BuildSessionFactory();
                    }
                    return sessionFactory;
                }
            }
        }

        /// <summary>
        /// Drops every mapped table (NHibernate's SchemaExport) over a connection from DbProvider.
        /// </summary>
        public void DropDatabaseSchema()
        {
            using (var connection = DbProvider.CreateConnection())
            {
                var dbConnection = connection as DbConnection;
                if (dbConnection == null)
                {
                    throw new InvalidOperationException("DbProvider must create a System.Data.Common.DbConnection.");
                }
                if (dbConnection.State != ConnectionState.Open)
                {
                    dbConnection.Open();
                }
                new SchemaExport(Configuration).Drop(false, true, dbConnection);
            }
        }
    }
}
