/*
 * One row of the sold cards report: for one date and one accessor group, the number of cards sold
 * and the active, not activated and blocked counts.
 */
using System;

namespace Brarovo.Card.Domain.Reporting.SoldCards
{
    public class SoldCardsReportItem
    {
        /// <summary>
        /// First day of the month.
        /// </summary>
        public DateTime Date { get; set; }

        public Guid GroupId { get; set; }

        public string GroupName { get; set; }

        public int TotalSold { get; set; }

        public int Active { get; set; }

        public int NotActivated { get; set; }

        public int Blocked { get; set; }
    }
}
