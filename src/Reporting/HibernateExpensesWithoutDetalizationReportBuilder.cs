using NHibernate;
using NHibernate.Criterion;
using Brarovo.Card.Domain.BO.Cleanable;
using Brarovo.Card.Domain.BO.DB.Card;
using Brarovo.Card.Domain.BO.Events;
using Brarovo.Card.Domain.BO.Request;
using Brarovo.Card.Domain.Reporting.ExpensesPerPeriod;
using Brarovo.Card.Domain.Util;
using NHibernate.Type;
using Brarovo.Card.Domain.BO.DB.Service;

namespace Brarovo.Card.Hibernate.Reporting
{
    /// <summary>
    /// Считает расходы без детализации по датам
    /// </summary>
    public class HibernateExpensesWithoutDetalizationReportBuilder : AbstractExpensesPerPeriodReportBuilder, IExpensesWithoutDetalizationReportBuilder
    {
        /// <summary>
        /// Получить выражение SQL, задающее отношение к периоду.
        /// </summary>
        /// <returns>Выражение SQL, задающее отношение к периоду.</returns>
        protected override IProjection GetDateProjection()
        {
            // No date projection, so expenses are not split by period and the whole range forms a
            // single total.
            return null;
        }
    }
}
