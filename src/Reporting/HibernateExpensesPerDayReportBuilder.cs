using NHibernate;
using NHibernate.Criterion;
using System;
using Brarovo.Card.Domain.BO.Events;
using Brarovo.Card.Domain.Reporting.ExpensesPerPeriod;
using NHibernate.Type;

namespace Brarovo.Card.Hibernate.Reporting
{
    /// <summary>
    /// Результаты запроса на расходы за день
    /// </summary>
    public class HibernateExpensesPerDayReportBuilder : AbstractExpensesPerPeriodReportBuilder, IExpensesPerDayReportBuilder
    {
        /// <summary>
        /// Получить выражение SQL, задающее отношение к периоду.
        /// </summary>
        /// <returns>Выражение SQL, задающее отношение к периоду.</returns>
        protected override IProjection GetDateProjection()
        {
            // The day, month and year aliases must match columnAliases, and all three are read as
            // Int32.
            const string sqlProjection = "datepart(dd, {alias}.time) 'day', datepart(mm, {alias}.time) 'month', datepart(yyyy, {alias}.time) 'year'";
            // Grouping by day, month and year together gives one row per calendar day, so the same
            // day in different months stays separate.
            const string sqlGroupBy = "datepart(dd, {alias}.time), datepart(mm, {alias}.time), datepart(yyyy, {alias}.time)";
            var columnAliases = new string[] { "day", "month", "year" };
            var types = new IType[] { NHibernateUtil.Int32, NHibernateUtil.Int32, NHibernateUtil.Int32 };
            return Projections.SqlGroupProjection(sqlProjection, sqlGroupBy, columnAliases, types);
        }
    }
}
