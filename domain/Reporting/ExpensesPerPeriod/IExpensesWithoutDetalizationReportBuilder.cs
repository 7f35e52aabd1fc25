/*
 * Builder contract for ExpensesPerPeriodReport, one of three builders that share that report.
 */
namespace Brarovo.Card.Domain.Reporting.ExpensesPerPeriod
{
    public interface IExpensesWithoutDetalizationReportBuilder : IReportBuilder<ExpensesPerPeriodReport>
    {
    }
}
