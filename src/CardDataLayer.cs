using System;
using System.Collections.Generic;
using System.Reflection;
using NHibernate;
using NHibernate.Cfg;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.DAL;
using Brarovo.Card.Domain.Reporting.OperationsList;
using Brarovo.Card.Hibernate.DAL;
using Brarovo.Card.Hibernate.PeriodicalTasks;
using Brarovo.Card.Hibernate.Reporting;
using Brarovo.Card.Presentation.Controller;
using Brarovo.Card.Stubs.SqlServer;
using Spring.Context.Support;
using Spring.Data.Common;
using Spring.Data.NHibernate;
using Spring.Data.NHibernate.Generic;
using Spring.Transaction.Support;

namespace Brarovo.Card.Hibernate
{
    /// <summary>
    /// Builds the whole data layer from a connection string, as the product's Spring container
    /// configuration wired it. Collaborators that the classes take only through
    /// non-public members are set the way the container set them.
    /// </summary>
    public class CardDataLayer
    {
        public CardDataLayer(string connectionString, ServerType serverType = ServerType.CardServer,
                             TimeSpan? localCacheObjectLifetime = null, IList<IServiceListener> serviceListeners = null)
        {
            // The object named localCacheObjectLifetime defaults to ten minutes when the caller
            // passes null. It goes into Spring's static ContextRegistry, so it is visible
            // process-wide and not only through this instance.
            var context = new StaticApplicationContext();
            context.RegisterObject("localCacheObjectLifetime", localCacheObjectLifetime ?? TimeSpan.FromMinutes(10));
            ContextRegistry.RegisterContext(context);

            // The interceptor is created first because the configuration takes it through
            // SetInterceptor. Its entitiesManager and serviceListeners fields are filled only once
            // EntitiesManager exists, so it stays incomplete until the constructor ends.
            Interceptor = new EntitiesInterceptor();
            // Dialect, driver and cache provider are given as assembly-qualified type names.
            // AddAssembly loads the NHibernate mapping resources embedded in this assembly.
            Configuration = new Configuration()
                .SetProperty(NHibernate.Cfg.Environment.Dialect, typeof(SqlServerStandInDialect).AssemblyQualifiedName)
                .SetProperty(NHibernate.Cfg.Environment.ConnectionDriver, typeof(SqlServerStandInDriver).AssemblyQualifiedName)
                .SetProperty(NHibernate.Cfg.Environment.ConnectionString, connectionString)
                .SetProperty(NHibernate.Cfg.Environment.CacheProvider, typeof(LocalCacheProvider).AssemblyQualifiedName)
                .SetProperty(NHibernate.Cfg.Environment.UseSecondLevelCache, "true")
                .AddAssembly(typeof(CardDataLayer).Assembly)
                .SetInterceptor(Interceptor);
            SessionFactoryObject = new LocalSessionFactoryObject(Configuration, new DbProvider(() =>
            {
                var connection = new SqlServerStandInDriver().CreateConnection();
                connection.ConnectionString = connectionString;
                return connection;
            }));
            SessionFactory = SessionFactoryObject.SessionFactory;

            SessionManager = new HibernateSessionManager { MaxBlockSize = 1000 };
            // Both templates are built on the one SessionFactory, so the session manager's queries
            // and its transactions come from the same factory.
            Set(SessionManager, "HibernateTemplate", new HibernateTemplate(SessionFactory));
            Set(SessionManager, "TransactionTemplate", new TransactionTemplate(new HibernateTransactionManager(SessionFactory)));

            // Only non-public instance constructors are searched, so the factory is built through
            // its non-public constructor taking the session manager. If that constructor were
            // missing, Activator would throw.
            Repositories = (HibernateRepositoryFactory)Activator.CreateInstance(typeof(HibernateRepositoryFactory),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SessionManager }, null);
            EntitiesManager = new EntitiesManager(SessionManager, Repositories, serverType);
            // Default is static, so building a second CardDataLayer in the same process repoints
            // it to the newer instance.
            EntitiesManager.Default = EntitiesManager;
            Set(Interceptor, "entitiesManager", EntitiesManager);
            // With no listeners given, the interceptor receives an empty list rather than null.
            Set(Interceptor, "serviceListeners", serviceListeners ?? new List<IServiceListener>());
            PosController = new POSController(EntitiesManager);

            // The job factory is handed the very session manager, entities manager, POS controller
            // and repository factory instances this class exposes.
            JobFactory = new BaseJobFactory { BatchProcessingSize = 100 };
            Set(JobFactory, "SessionManager", SessionManager);
            Set(JobFactory, "EntitiesManager", EntitiesManager);
            Set(JobFactory, "PosController", PosController);
            Set(JobFactory, "Repositories", Repositories);

            // CreateSchema relies on this manager for its connection, the table check, the version
            // reads and the generated upgrade scripts.
            UpgradesManager = new HibernateUpgradesManager(SessionFactoryObject, SessionFactory);
            Set(UpgradesManager, "SessionManager", SessionManager);
            Set(UpgradesManager, "KeepFactoryAfterUpgrade", true);

            // Every builder goes through Report, which gives it the shared session manager and,
            // when its type has a non-public EntitiesManager property, the entities manager too.
            CardCountersReportBuilder = Report(new HibernateCardCountersReportBuilder());
            ConfigurableCardCountersReportBuilder = Report(new HibernateConfigurableCardCountersReportBuilder());
            OrganizationCountersReportBuilder = Report(new HibernateOrganizationCountersReportBuilder());
            CardUsageCountsReportBuilder = Report(new HibernateCardUsageCountsReportBuilder());
            SoldCardsReportBuilder = Report(new HibernateSoldCardsReportBuilder());
            VisitsReportBuilder = Report(new HibernateVisitsReportBuilder());
            CardTurnoverReportBuilder = Report(new HibernateCardTurnoverReportBuilder());
            CardOperationTurnoverReportBuilder = Report(new HibernateCardOperationTurnoverReportBuilder());
            CardUsageReportBuilder = Report(new HibernateCardUsageReportBuilder());
            DetailedCardUsageReportBuilder = Report(new HibernateDetailedCardUsageReportBuilder());
            ExpensesPerDayReportBuilder = Report(new HibernateExpensesPerDayReportBuilder());
            ExpensesPerMonthReportBuilder = Report(new HibernateExpensesPerMonthReportBuilder());
            ExpensesWithoutDetalizationReportBuilder = Report(new HibernateExpensesWithoutDetalizationReportBuilder());
            EventsReportBuilder = Report(new HibernateEventsReportBuilder());
            ExternalRequestsReportBuilder = Report(new HibernateExternalRequestsReportBuilder());
            OperationsListReportBuilder = Report(new HibernateOperationsListReportBuilder());
        }

        public Configuration Configuration { get; private set; }
        public LocalSessionFactoryObject SessionFactoryObject { get; private set; }
        public ISessionFactory SessionFactory { get; private set; }
        public EntitiesInterceptor Interceptor { get; private set; }
        public HibernateSessionManager SessionManager { get; private set; }
        public HibernateRepositoryFactory Repositories { get; private set; }
        public EntitiesManager EntitiesManager { get; private set; }
        public POSController PosController { get; private set; }
        public BaseJobFactory JobFactory { get; private set; }
        public HibernateUpgradesManager UpgradesManager { get; private set; }

        public HibernateCardCountersReportBuilder CardCountersReportBuilder { get; private set; }
        public HibernateConfigurableCardCountersReportBuilder ConfigurableCardCountersReportBuilder { get; private set; }
        public HibernateOrganizationCountersReportBuilder OrganizationCountersReportBuilder { get; private set; }
        public HibernateCardUsageCountsReportBuilder CardUsageCountsReportBuilder { get; private set; }
        public HibernateSoldCardsReportBuilder SoldCardsReportBuilder { get; private set; }
        public HibernateVisitsReportBuilder VisitsReportBuilder { get; private set; }
        public HibernateCardTurnoverReportBuilder CardTurnoverReportBuilder { get; private set; }
        public HibernateCardOperationTurnoverReportBuilder CardOperationTurnoverReportBuilder { get; private set; }
        public HibernateCardUsageReportBuilder CardUsageReportBuilder { get; private set; }
        public HibernateDetailedCardUsageReportBuilder DetailedCardUsageReportBuilder { get; private set; }
        public HibernateExpensesPerDayReportBuilder ExpensesPerDayReportBuilder { get; private set; }
        public HibernateExpensesPerMonthReportBuilder ExpensesPerMonthReportBuilder { get; private set; }
        public HibernateExpensesWithoutDetalizationReportBuilder ExpensesWithoutDetalizationReportBuilder { get; private set; }
        public HibernateEventsReportBuilder EventsReportBuilder { get; private set; }
        public HibernateExternalRequestsReportBuilder ExternalRequestsReportBuilder { get; private set; }
        public IOperationsListReportBuilder OperationsListReportBuilder { get; private set; }

        /// <summary>
        /// Creates the schema on an empty database, or adds what an older one lacks, and makes sure
        /// the DBVersion row exists.
        /// </summary>
        public void CreateSchema()
        {
            // This connection serves only the table check, the version read and script generation.
            // Each script itself runs through the session manager, outside this connection.
            using (var connection = UpgradesManager.GetConnection())
            {
                connection.Open();
                // A missing DBVersion table marks the database as fresh. FreshDbCreated is static,
                // so the flag is visible to everything in the process while the scripts are
                // generated and run.
                DbInitializer.FreshDbCreated = !UpgradesManager.TableExists("DBVersion", connection);
                if (!DbInitializer.FreshDbCreated)
                {
                    // An older DBVersion/ExecutedScripts gets its missing columns (and ids) first.
                    UpgradesManager.GetDbVersion(connection);
                }
                try
                {
                    foreach (var script in UpgradesManager.GenerateSchemaUpgradeScripts(connection))
                    {
                        SessionManager.ExecuteNativeUpdate(script);
                    }
                }
                finally
                {
                    // The reset sits in finally, so the flag never outlives this call even when a
                    // script throws; the exception still propagates.
                    DbInitializer.FreshDbCreated = false;
                }
            }
            // This runs only after every script has executed and the connection is closed, so it
            // works against the complete schema.
            UpgradesManager.GetOrCreateDbVersion();
        }

        private T Report<T>(T builder) where T : BaseHibernateReportBuilder
        {
            builder.SessionManager = SessionManager;
            // Only non-public instance properties are looked for here. A builder whose
            // EntitiesManager is public is skipped, and one without such a property is left
            // unchanged.
            if (builder.GetType().GetProperty("EntitiesManager", BindingFlags.Instance | BindingFlags.NonPublic) != null)
            {
                Set(builder, "EntitiesManager", EntitiesManager);
            }
            return builder;
        }

        /// <summary>
        /// Sets a non-public property or field, as the container did.
        /// </summary>
        private static void Set(object target, string name, object value)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // The loop walks from the runtime type up through its base types using DeclaredOnly,
            // because a base class's private members are not returned when searching from a
            // derived type. At each level a property wins over a field of the same name.
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var property = type.GetProperty(name, flags | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    // SetValue throws if the property has no setter or the value has the wrong
                    // type.
                    property.SetValue(target, value);
                    return;
                }
                var field = type.GetField(name, flags | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    field.SetValue(target, value);
                    return;
                }
            }
            // A name found nowhere in the hierarchy is an error, so a renamed member makes
            // construction fail at once instead of being silently skipped.
            throw new MissingMemberException(target.GetType().Name, name);
        }
    }
}
