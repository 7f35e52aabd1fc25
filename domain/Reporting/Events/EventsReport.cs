using System.Collections.Generic;

namespace Brarovo.Card.Domain.Reporting.Events
{
    public class EventsReport : BasePeriodReport<EventItem>
    {
        /// <summary>
        /// Page number, from 1.
        /// </summary>
        public int PageNum { get; set; }

        public int PageSize { get; set; }

        /// <summary>
        /// Event type codes to show; empty or null shows all.
        /// </summary>
        public ICollection<string> EventCodes { get; set; }
    }
}
