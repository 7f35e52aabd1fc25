/*
 * Carries the visits report's filters (date range, came and left service external ids, accessor
 * group ids, deleted-card flag) and its results, together with MinHour and MaxHour. Items starts
 * as an empty dictionary, so a report with no data still has a non-null grid, while AccessorGroups
 * starts null.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Card.Domain.Reporting.Visits
{
    public class VisitsReport
    {
        public VisitsReport()
        {
            Items = new Dictionary<DateTime, Dictionary<int, VisitsReportItem>>();
        }

        public DateTime DateFrom { get; set; }

        public DateTime DateTo { get; set; }

        public string CameServiceExternalId { get; set; }

        public string LeftServiceExternalId { get; set; }

        public ICollection<Guid> AccessorGroups { get; set; }

        public bool IncludeDeletedCards { get; set; }

        /// <summary>
        /// Items by date, then by hour (1 to 24).
        /// </summary>
        public Dictionary<DateTime, Dictionary<int, VisitsReportItem>> Items { get; set; }

        public int MinHour { get; set; }

        public int MaxHour { get; set; }
    }
}
