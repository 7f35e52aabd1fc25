/*
 * Usage report whose rows are DetailedCardUsageReportItem, filled by
 * IDetailedCardUsageReportBuilder.
 */
namespace Brarovo.Card.Domain.Reporting.CardUsage
{
    public class DetailedCardUsageReport : AbstractCardUsageReport<DetailedCardUsageReportItem>
    {
    }
}
