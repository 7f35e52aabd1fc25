/*
 * Period report of card usage counts, filtered by accessor groups and services, with a switch for
 * deleted cards.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Card.Domain.Reporting.CardUsageCounts
{
    public class CardUsageCountsReport : BasePeriodReport<CardUsageCountsReportItem>
    {
        public bool IncludeDeletedCards { get; set; }

        public ICollection<Guid> AccessorGroups { get; set; }

        public ICollection<Guid> Services { get; set; }
    }
}
