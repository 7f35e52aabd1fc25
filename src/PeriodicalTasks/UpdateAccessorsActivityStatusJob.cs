/*
 * Periodically finds accessors due for activation and for blocking, using two HQL resource queries
 * evaluated at the same moment. It then runs the system activation and block services on them
 * through BulkServiceExecutor. Querying and looking up the service register happen in one
 * transaction, and service execution happens afterwards outside it. As an IStatefulJob, Quartz
 * does not run instances of it concurrently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using Quartz;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Hibernate.DAL;
using Brarovo.Card.Presentation.Controller;
using Brarovo.Card.Common;

namespace Brarovo.Card.Hibernate.PeriodicalTasks
{
    public class UpdateAccessorsActivityStatusJob : AbstractServiceExecutorJob, IStatefulJob
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UpdateAccessorsActivityStatusJob));

        public override void Execute(JobExecutionContext context)
        {

            UpdateAccessors();
        }

        /// <summary>
        /// A null id set is skipped. No destination is passed, so each accessor is its own
        /// destination.
        /// </summary>
        protected virtual void RunServiceForAccessors(IEnumerable<Guid> accessors, Guid serviceId)
        {
            if (accessors == null)
            {
                return;
            }
            var runner = new BulkServiceExecutor(EntitiesManager, serviceId, accessors, null, PosController, BatchProcessingSize);
            runner.ExecuteService();
        }

        protected virtual void UpdateAccessors()
        {
            IEnumerable<Guid> accessorsToActivate = null;
            IEnumerable<Guid> accessorsToBlock = null;
            SystemServicesRegister servicesRegister = null;

            var accessorsFound = false;

            Action<ISession> action = (ISession session) =>
            {
                // One timestamp is shared by both queries, so the activation and block selections
                // use the same current date.
                var executionDate = DateTime.Now;
                var activationQuery = session.CreateQuery(Properties.Resources.SelectAccessorToActivateQuery)
                                             .SetDateTime("CurrentDate", executionDate)
                                             .SetInt32("InactiveStatus", (Int32) AccessorStatus.Inactive);

                // Distinct removes ids returned more than once by the query, so no accessor gets
                // the service twice in one run.
                accessorsToActivate = activationQuery.List<Guid>().Distinct();

                var blockQuery = session.CreateQuery(Properties.Resources.SelectAccessorToDeactivateQuery)
                                        .SetDateTime("CurrentDate", executionDate)
                                        .SetInt32("ActiveStatus", (Int32) AccessorStatus.Active);

                accessorsToBlock = blockQuery.List<Guid>().Distinct();

                // When neither list has ids, the lambda returns early. accessorsFound then stays
                // false and the register is never loaded.
                if ((accessorsToBlock == null || !accessorsToBlock.Any()) &&
                    (accessorsToActivate == null || !accessorsToActivate.Any()))
                    return;

                accessorsFound = true;

                // запросим сервис активации и сервис блокировки.
                servicesRegister = EntitiesManager.GetSingleton<SystemServicesRegister>();
            };

            SessionManager.RunTransacted(action);

            if (!accessorsFound)
                return;

            if (servicesRegister == null)
            {
                Log.Error("ServiceRegister is not defined");
                return;
            }

            // Activation runs before blocking.
            RunServiceForAccessors(accessorsToActivate, servicesRegister.SystemActivationService.Id);
            RunServiceForAccessors(accessorsToBlock, servicesRegister.SystemBlockService.Id);
        }
    }
}
