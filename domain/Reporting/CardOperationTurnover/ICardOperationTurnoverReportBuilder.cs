/*
 * Builder contract that fills a CardOperationTurnoverReport through FillReport.
 */
namespace Brarovo.Card.Domain.Reporting.CardOperationTurnover
{
    public interface ICardOperationTurnoverReportBuilder : IReportBuilder<CardOperationTurnoverReport>
    {
    }
}
