/*
 * Period report of sold-card rows, filtered by accessor group ids and a deleted-cards flag.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Card.Domain.Reporting.SoldCards
{
    public class SoldCardsReport : BasePeriodReport<SoldCardsReportItem>
    {
        public bool IncludeDeletedCards { get; set; }

        public ICollection<Guid> AccessorGroups { get; set; }
    }
}
