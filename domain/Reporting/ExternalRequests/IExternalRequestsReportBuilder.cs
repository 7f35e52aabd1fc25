/*
 * Builder contract that fills an ExternalRequestsReport through FillReport.
 */
namespace Brarovo.Card.Domain.Reporting.ExternalRequests
{
    public interface IExternalRequestsReportBuilder : IReportBuilder<ExternalRequestsReport>
    {
    }
}
