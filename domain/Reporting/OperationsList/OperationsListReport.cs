/*
 * Period report of OperationsListItem rows, with a flag to include deleted cards.
 */
namespace Brarovo.Card.Domain.Reporting.OperationsList
{
    public class OperationsListReport : BasePeriodReport<OperationsListItem>
    {
        public bool IncludeDeletedCards { get; set; }
    }
}
