/*
 * Card-counter report whose rows are ConfigurableCardCountersItem, filled by
 * IConfigurableCardCountersReportBuilder.
 */
namespace Brarovo.Card.Domain.Reporting.CardCounters
{
    public class ConfigurableCardCountersReport : AbstractCardCountersReport<ConfigurableCardCountersItem>
    {
    }
}
