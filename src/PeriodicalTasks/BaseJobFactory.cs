/*
 * Quartz job factory that creates jobs through SimpleJobFactory and then injects its own
 * dependencies according to the job's base type.
 */
using Quartz;
using Quartz.Spi;
using Quartz.Simpl;
using Brarovo.Card.Domain.DAL;
using Brarovo.Card.Hibernate.DAL;
using Brarovo.Card.Presentation.Controller;
using Brarovo.Card.Domain.BO;

namespace Brarovo.Card.Hibernate.PeriodicalTasks
{
    public class BaseJobFactory : SimpleJobFactory
    {
        protected virtual HibernateSessionManager SessionManager { get; set; }
        protected virtual EntitiesManager EntitiesManager { get; set; }
        protected virtual POSController PosController { get; set; }
        protected virtual IRepositoryFactory Repositories { get; set; }

        public virtual int BatchProcessingSize { get; set; }

        public override IJob NewJob(TriggerFiredBundle bundle)
        {
            // The base factory creates the job instance. The property assignments below must
            // happen before the instance is returned to Quartz for execution.
            var job = base.NewJob(bundle);

            // Jobs derived from HibernateJob receive data-access dependencies.
            // AbstractServiceExecutorJob derives from HibernateJob, so it gets both this set and
            // the controller and batch size below.
            var hibernateJob = job as HibernateJob;
            if (hibernateJob != null)
            {
                hibernateJob.SessionManager = SessionManager;
                hibernateJob.EntitiesManager = EntitiesManager;
                hibernateJob.Repositories = Repositories;
            }
            var serviceExecutorJob = job as AbstractServiceExecutorJob;
            if (serviceExecutorJob != null)
            {
                serviceExecutorJob.PosController = PosController;
                serviceExecutorJob.BatchProcessingSize = BatchProcessingSize;
            }
            return job;
        }
    }
}
