namespace Brarovo.Card.Domain.Reporting.Visits
{
    public class VisitsReportItem
    {
        /// <summary>
        /// Distinct cards that came during the hour.
        /// </summary>
        public int CameCount { get; set; }

        /// <summary>
        /// Cards present at the end of the hour.
        /// </summary>
        public int PresentCount { get; set; }
    }
}
