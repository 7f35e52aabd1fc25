/*
 * Period report whose rows are ExternalRequestItem, filled by IExternalRequestsReportBuilder.
 */
namespace Brarovo.Card.Domain.Reporting.ExternalRequests
{
    public class ExternalRequestsReport : BasePeriodReport<ExternalRequestItem>
    {
    }
}
