/*
 * Supports database upgrades on top of the NHibernate mapping configuration and the session
 * factory supplied through Spring. Table and column checks read live schema metadata through the
 * dialect. GetDbVersion first adds any missing DBVersion and ExecutedScripts columns and then
 * reads the version row. Schema scripts are generated from the mapping, with their primary keys
 * made nonclustered. The session factory provides the dialect until UpgradeFinished closes it, so
 * that call has to come last.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Dialect.Schema;
using NHibernate.Impl;
using NHibernate.Tool.hbm2ddl;
using NHibernate.Transform;
using Brarovo.Card.Domain.BO.DB;
using Brarovo.Card.Domain.DAL;
using Spring.Data.NHibernate;

namespace Brarovo.Card.Hibernate.DAL
{
	public class HibernateUpgradesManager : UpgradesManager
	{
		/// <summary>
		/// Source of the dialect; set to null once UpgradeFinished closes it.
		/// </summary>
		private ISessionFactory sessionFactory;

		public HibernateUpgradesManager(
			  LocalSessionFactoryObject localSessionFactoryObject,
			  ISessionFactory sf)
		{
			LocalSessionFactoryObject = localSessionFactoryObject;
			sessionFactory = sf;
			// The mapping configuration used for script generation comes from the Spring factory
			// object.
			Configuration = localSessionFactoryObject.Configuration;
		}

		private Configuration Configuration { get; set; }

		private LocalSessionFactoryObject LocalSessionFactoryObject { get; set; }

		protected virtual HibernateSessionManager SessionManager { get; set; }

		protected virtual bool KeepFactoryAfterUpgrade { get; set; }

		public override List<string> GenerateSchemaUpgradeScripts(IDbConnection connection)
		{
			return GenerateUpdateScript(GetDialect(), connection);
		}

		public override IDbConnection GetConnection()
		{
			return LocalSessionFactoryObject.DbProvider.CreateConnection();
		}

		public override bool TableExists(string tableName, IDbConnection connection)
		{
			if (tableName == null)
				throw new ArgumentNullException("tableName");
			if (connection == null)
				throw new ArgumentNullException("connection");
			if (!(connection is DbConnection))
				throw new ArgumentException("Connection should be instance of DbConnection");

			// Extras are requested; no schema or catalog is passed and the name is treated as
			// unquoted, so only the bare table name is used.
			DatabaseMetadata databaseMetadata = new DatabaseMetadata((DbConnection)connection, GetDialect(), true);
			ITableMetadata tableMetadata = databaseMetadata.GetTableMetadata(tableName, null, null, false);

			return tableMetadata != null;
		}

		public override bool ColumnExists(string tableName, string columnName, IDbConnection connection)
		{
			if (tableName == null)
				throw new ArgumentNullException("tableName");
			if (columnName == null)
				throw new ArgumentNullException("columnName");
			if (connection == null)
				throw new ArgumentNullException("connection");
			if (!(connection is DbConnection))
				throw new ArgumentException("Connection should be instance of DbConnection");

			DatabaseMetadata databaseMetadata = new DatabaseMetadata((DbConnection)connection, GetDialect(), true);
			ITableMetadata tableMetadata = databaseMetadata.GetTableMetadata(tableName, null, null, false);

			// A missing table counts as a missing column rather than as an error.
			if (tableMetadata == null)
				return false;

			IColumnMetadata columnMetadata = tableMetadata.GetColumnMetadata(columnName);

			return columnMetadata != null;
		}

		public override void UpgradeFinished()
		{
			if (!KeepFactoryAfterUpgrade)
			{
				ISessionFactory sessionFactoryTmp = sessionFactory;
				sessionFactory = null;
				// The field is cleared before closing, so later calls see null instead of a closed
				// factory.
				sessionFactoryTmp.Close();
				sessionFactoryTmp.Dispose();
			}
		}

		public override DBVersion GetDbVersion(IDbConnection connection)
		{
			bool tableExists = TableExists("DBVersion", connection);
			// Columns are patched before the read, so the table already has them when
			// TryGetDbVersion queries it. When the table is absent, nothing is altered and null is
			// returned.
			UpdateDbVersionColumns(connection, tableExists);

			DBVersion dbVersion = null;

			if (tableExists)
			{
				dbVersion = TryGetDbVersion();
			}

			return dbVersion;
		}

		protected virtual DBVersion TryGetDbVersion()
		{
			DBVersion dbVersion = null;

			SessionManager.RunTransacted(session =>
			{
				// DistinctRootEntity drops duplicate root objects; only the first row is used, and
				// an empty table leaves null.
				IList<DBVersion> lst = session.CreateCriteria(typeof (DBVersion)).SetResultTransformer(new DistinctRootEntityResultTransformer()).List<DBVersion>();

				if (lst != null && lst.Count > 0) 
				{
					dbVersion = lst[0];
				}
			});
			return dbVersion;
		}

		public override DBVersion GetOrCreateDbVersion()
		{
			DBVersion result = null;

			SessionManager.RunTransacted(session =>
			{
				// The lookup and the possible insert run inside one RunTransacted call, and a row
				// is created only when none was found.
				result = TryGetDbVersion();
				
				if (result == null)
				{
					result = new DBVersion();
					result.SaveOrUpdate();
				}
			});

			return result;
		}

		protected virtual void UpdateDbVersionColumns(IDbConnection connection, bool tableExists)
		{
			// Each column is added only when it is missing, so repeated runs leave an already
			// upgraded table unchanged; the statements use SQL Server types.
			if (tableExists && !ColumnExists("DBVersion", "ImportedRevision", connection))
			{
				SessionManager.ExecuteNativeUpdate("alter table DBVersion add ImportedRevision bigint null");
			}

			if (tableExists && !ColumnExists("DBVersion", "ImportedPart", connection))
			{
				SessionManager.ExecuteNativeUpdate("alter table DBVersion add ImportedPart bigint null");
			}

			if (tableExists && !ColumnExists("DBVersion", "IsDeleted", connection))
			{
				SessionManager.ExecuteNativeUpdate("alter table DBVersion add IsDeleted bit null");
			}

			if (tableExists && !ColumnExists("DBVersion", "WhenDeleted", connection))
			{
				SessionManager.ExecuteNativeUpdate("alter table DBVersion add WhenDeleted datetime NULL");
			}

			if (tableExists && !ColumnExists("DBVersion", "InstanceId", connection))
			{
				SessionManager.ExecuteNativeUpdate("alter table DBVersion add InstanceId uniqueidentifier NULL");
			}

			if (tableExists && !ColumnExists("DBVersion", "InstanceName", connection))
			{
				SessionManager.ExecuteNativeUpdate("alter table DBVersion add InstanceName nvarchar(255) NULL");
			}

			if(tableExists && !ColumnExists("ExecutedScripts", "Id", connection))
			{
				// Order matters: the column is added as nullable, every existing row gets a fresh
				// NEWID(), only then can the column be made not null, and the primary key needs
				// those non-null unique values.
				SessionManager.ExecuteNativeUpdate("alter table ExecutedScripts add Id uniqueidentifier");
				SessionManager.ExecuteNativeUpdate("update ExecutedScripts set Id = NEWID()");
				SessionManager.ExecuteNativeUpdate("alter table ExecutedScripts alter column Id uniqueidentifier not null");
				SessionManager.ExecuteNativeUpdate("alter table ExecutedScripts add constraint PK_ExecutedScripts primary key (Id)");
			}
		}

		public override void DropSchema()
		{
			LocalSessionFactoryObject.DropDatabaseSchema();
		}

		protected virtual Dialect GetDialect()
		{
			// The cast requires the injected factory to be NHibernate's SessionFactoryImpl.
			return ((SessionFactoryImpl)sessionFactory).Dialect;
		}

		public List<string> GenerateUpdateScript(Dialect dialect, IDbConnection connection)
		{
			List<string> scripts = new List<string>();
			
			if (connection != null && !(connection is DbConnection))
				throw new ArgumentException("Connection should be instance of DbConnection");

			// A null connection, or a database just created by DbInitializer, yields no metadata
			// and therefore the full creation script; otherwise the mapping is compared against
			// the live schema.
			var schemaInfo = connection != null && !DbInitializer.FreshDbCreated
								? new DatabaseMetadata((DbConnection)connection, dialect, true)
								: null;

			string[] updateScripts = schemaInfo == null
										? Configuration.GenerateSchemaCreationScript(dialect)
										: Configuration.GenerateSchemaUpdateScript(dialect, schemaInfo);

			foreach (var scriptRaw in updateScripts)
			{
				var script = scriptRaw;

				// The pattern is unanchored and case-insensitive, so any statement containing
				// create table qualifies and other statements are left as they are.
				var regex = new Regex(@"(?i)\s*create\s+table\b.*");
				if (regex.IsMatch(scriptRaw))
				{
					// Every primary key in such a statement gains nonclustered, and $1 keeps its
					// original spelling; for example, primary key (Id) becomes primary key
					// nonclustered (Id).
					script = Regex.Replace(scriptRaw, @"(?i)\b(primary\s+key)\b", "$1 nonclustered");
				}

				scripts.Add(script);
			}

			return scripts;
		}
	}
}
