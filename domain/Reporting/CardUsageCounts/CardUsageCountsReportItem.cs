using System;

namespace Brarovo.Card.Domain.Reporting.CardUsageCounts
{
    public class CardUsageCountsReportItem
    {
        public Guid GroupId { get; set; }

        public string GroupName { get; set; }

        /// <summary>
        /// Number of usages per card that the cards of this row share.
        /// </summary>
        public int UsagesPerCardCount { get; set; }

        /// <summary>
        /// Number of cards used UsagesPerCardCount times.
        /// </summary>
        public int CardsCount { get; set; }

        public int TotalUsagesCount { get; set; }
    }
}
