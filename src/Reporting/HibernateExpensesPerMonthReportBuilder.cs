using System;
using NHibernate;
using NHibernate.Criterion;
using Brarovo.Card.Domain.BO.Events;
using Brarovo.Card.Domain.Reporting.ExpensesPerPeriod;
using NHibernate.Type;

namespace Brarovo.Card.Hibernate.Reporting
{
    /// <summary>
    /// Результаты запроса на расходы за месяц
    /// </summary>
    public class HibernateExpensesPerMonthReportBuilder : AbstractExpensesPerPeriodReportBuilder, IExpensesPerMonthReportBuilder
    {
        /// <summary>
        /// Получить выражение SQL, задающее отношение к периоду.
        /// </summary>
        /// <returns>Выражение SQL, задающее отношение к периоду.</returns>
        protected override IProjection GetDateProjection()
        {
            // Day is always reported as 1 so rows keep the same three-column shape as the per-day
            // report, with one row per month.
            const string sqlProjection = "1 'day', datepart(mm, {alias}.time) 'month', datepart(yyyy, {alias}.time) 'year'";
            // Day is left out of the grouping, so all days of a month merge; it appears only as
            // the constant in the select.
            const string sqlGroupBy = "datepart(mm, {alias}.time), datepart(yyyy, {alias}.time)";
            var columnAliases = new string[] { "day", "month", "year" };
            var types = new IType[] { NHibernateUtil.Int32, NHibernateUtil.Int32, NHibernateUtil.Int32 };
            return Projections.SqlGroupProjection(sqlProjection, sqlGroupBy, columnAliases, types);
        }
    }
}
