/*
 * Marker interface binding the sold cards report to the generic builder contract.
 */
namespace Brarovo.Card.Domain.Reporting.SoldCards
{
    public interface ISoldCardsReportBuilder : IReportBuilder<SoldCardsReport>
    {
    }
}
