/*
 * Usage row that adds UsagesNum, an integer count.
 */
namespace Brarovo.Card.Domain.Reporting.CardUsage
{
    public class CardUsageReportItem : AbstractCardUsageItem
    {
        public int UsagesNum { get; set; }
    }
}
