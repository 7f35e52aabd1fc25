/*
 * Base row of the card-counter reports: one card's identity, lifecycle timestamps, group,
 * activity, deletion flag and owner. The derived items add counter columns to it.
 */
using System;
using Brarovo.Card.Domain.BO;

namespace Brarovo.Card.Domain.Reporting.CardCounters
{
    public abstract class AbstractCardCountersItem
    {
        /// <summary>
        /// Card accessor id.
        /// </summary>
        public Guid Id { get; set; }

        public string ExternalId { get; set; }

        public string Number { get; set; }

        public DateTime? ActivationDate { get; set; }

        public DateTime? DeactivationDate { get; set; }

        public DateTime? WhenActivated { get; set; }

        public DateTime? WhenDeactivated { get; set; }

        public DateTime? WhenBlocked { get; set; }

        public DateTime? WhenUnBlocked { get; set; }

        public DateTime? WhenCreated { get; set; }

        /// <summary>
        /// Group id and name travel together, so a row needs no further lookup to show its group.
        /// </summary>
        public Guid AccessorGroupId { get; set; }

        public string AccessorGroupName { get; set; }

        public ActivityStatus Activity { get; set; }

        /// <summary>
        /// Pairs with the report's IncludeDeletedCards option.
        /// </summary>
        public bool IsCardDeleted { get; set; }

        /// <summary>
        /// Owner client id (spelled as the report builders use it).
        /// </summary>
        public Guid? ClienId { get; set; }

        public string ClientName { get; set; }
    }
}
