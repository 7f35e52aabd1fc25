/*
 * Builder contract that fills a ConfigurableCardCountersReport through FillReport.
 */
namespace Brarovo.Card.Domain.Reporting.CardCounters
{
    public interface IConfigurableCardCountersReportBuilder : IReportBuilder<ConfigurableCardCountersReport>
    {
    }
}
