/*
 * Builder contract that fills a CardUsageReport through FillReport.
 */
namespace Brarovo.Card.Domain.Reporting.CardUsage
{
    public interface ICardUsageReportBuilder : IReportBuilder<CardUsageReport>
    {
    }
}
