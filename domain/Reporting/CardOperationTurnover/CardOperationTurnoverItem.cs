/*
 * Row for one operation on a card: the card, group, organization and service, with the time, the
 * signed sum and the balance before the operation.
 */
using System;

namespace Brarovo.Card.Domain.Reporting.CardOperationTurnover
{
    public class CardOperationTurnoverItem
    {
        public Guid GroupId { get; set; }

        public string GroupName { get; set; }

        public Guid CardId { get; set; }

        public string CardExternalId { get; set; }

        public string CardNumber { get; set; }

        public bool IsCardDeleted { get; set; }

        public Guid OrganizationId { get; set; }

        public string OrganizationName { get; set; }

        public Guid ServiceId { get; set; }

        public string ServiceName { get; set; }

        public DateTime Time { get; set; }

        /// <summary>
        /// Signed amount: income positive, expense negative.
        /// </summary>
        public decimal Sum { get; set; }

        /// <summary>
        /// Adding Sum gives the balance after the operation; for example, 100 before and an expense
        /// of -30 leaves 70.
        /// </summary>
        public decimal BalanceBeforeOperation { get; set; }
    }
}
