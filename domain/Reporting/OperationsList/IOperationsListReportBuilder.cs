/*
 * Builder contract that fills an OperationsListReport through FillReport.
 */
namespace Brarovo.Card.Domain.Reporting.OperationsList
{
    public interface IOperationsListReportBuilder : IReportBuilder<OperationsListReport>
    {
    }
}
