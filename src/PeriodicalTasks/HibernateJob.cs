/*
 * Base for Quartz jobs that need data access. The session manager, entity manager and repository
 * factory are assigned by BaseJobFactory, and subclasses implement Execute.
 */
using NHibernate;
using NHibernate.Criterion;
using Quartz;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.DAL;
using Brarovo.Card.Hibernate.DAL;
using Brarovo.Card.Presentation.Controller;

namespace Brarovo.Card.Hibernate.PeriodicalTasks
{
    public abstract class HibernateJob : IJob
    {
        public virtual HibernateSessionManager SessionManager { get; set; }
        public virtual EntitiesManager EntitiesManager { get; set; }
        public virtual IRepositoryFactory Repositories { get; set; }

        public abstract void Execute(JobExecutionContext context);
    }
}
