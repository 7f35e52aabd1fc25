/*
 * Events report row: the fields of a stored Event plus display names for its card, organization
 * and instance ids.
 */
using System;

namespace Brarovo.Card.Domain.Reporting.Events
{
    public class EventItem
    {
        public Guid Id { get; set; }

        public Guid? Card { get; set; }

        public string CardName { get; set; }

        public Guid? Organization { get; set; }

        public string OrganizationName { get; set; }

        /// <summary>
        /// Registered server the event came from.
        /// </summary>
        public Guid? InstanceId { get; set; }

        public string InstanceName { get; set; }

        public string Comment { get; set; }

        public string EventTypeCode { get; set; }

        public DateTime Date { get; set; }
    }
}
