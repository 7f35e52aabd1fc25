/*
 * Usage report whose rows are CardUsageReportItem, filled by ICardUsageReportBuilder.
 */
namespace Brarovo.Card.Domain.Reporting.CardUsage
{
    public class CardUsageReport : AbstractCardUsageReport<CardUsageReportItem>
    {
    }
}
