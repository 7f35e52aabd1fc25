/*
 * Base class for scheduled jobs that run services through the POS controller. It carries the
 * controller and the batch size, which BaseJobFactory sets on each new job instance.
 */
using NHibernate;
using NHibernate.Criterion;
using Quartz;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Hibernate.DAL;
using Brarovo.Card.Presentation.Controller;

namespace Brarovo.Card.Hibernate.PeriodicalTasks
{
    public abstract class AbstractServiceExecutorJob : HibernateJob
    {
        public virtual POSController PosController { get; set; }
        public virtual int BatchProcessingSize { get; set; }
    }
}
