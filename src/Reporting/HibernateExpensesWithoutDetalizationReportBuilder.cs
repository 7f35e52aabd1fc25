using NHibernate;
using NHibernate.Criterion;
using Brarovo.Card.Domain.BO.Events;
using Brarovo.Card.Domain.Reporting.ExpensesPerPeriod;
using NHibernate.Type;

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
