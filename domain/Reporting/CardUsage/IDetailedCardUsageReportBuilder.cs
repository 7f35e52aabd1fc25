/*
 * Builder contract that fills a DetailedCardUsageReport through FillReport.
 */
namespace Brarovo.Card.Domain.Reporting.CardUsage
{
    public interface IDetailedCardUsageReportBuilder : IReportBuilder<DetailedCardUsageReport>
    {
    }
}
