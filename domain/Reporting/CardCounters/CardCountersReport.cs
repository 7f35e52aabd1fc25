/*
 * Card-counter report with CardCountersItem rows, filled by ICardCountersReportBuilder.
 */
namespace Brarovo.Card.Domain.Reporting.CardCounters
{
    public class CardCountersReport : AbstractCardCountersReport<CardCountersItem>
    {
    }
}
