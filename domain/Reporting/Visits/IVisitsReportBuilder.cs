/*
 * Marker interface binding the visits report to the generic builder contract.
 */
namespace Brarovo.Card.Domain.Reporting.Visits
{
    public interface IVisitsReportBuilder : IReportBuilder<VisitsReport>
    {
    }
}
