/*
 * Builder contract that fills a CardCountersReport through FillReport.
 */
namespace Brarovo.Card.Domain.Reporting.CardCounters
{
    public interface ICardCountersReportBuilder : IReportBuilder<CardCountersReport>
    {
    }
}
