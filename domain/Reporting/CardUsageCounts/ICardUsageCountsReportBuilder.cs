/*
 * Builder contract that fills a CardUsageCountsReport through FillReport.
 */
namespace Brarovo.Card.Domain.Reporting.CardUsageCounts
{
    public interface ICardUsageCountsReportBuilder : IReportBuilder<CardUsageCountsReport>
    {
    }
}
