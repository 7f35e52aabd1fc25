/*
 * Builder contract that fills a CardTurnoverReport through FillReport.
 */
namespace Brarovo.Card.Domain.Reporting.CardInfo
{
    public interface ICardTurnoverReportBuilder : IReportBuilder<CardTurnoverReport>
    {
    }
}
