/*
 * Turnover row for one card with its group and organization: the balance before the period, plus
 * income and expenses.
 */
using System;

namespace Brarovo.Card.Domain.Reporting.CardInfo
{
    public class CardTurnoverReportItem
    {
        public Guid GroupId { get; set; }

        public string GroupName { get; set; }

        public Guid CardId { get; set; }

        public string CardExternalId { get; set; }

        public string CardNumber { get; set; }

        public bool IsCardDeleted { get; set; }

        public Guid OrganizationId { get; set; }

        public string OrganizationName { get; set; }

        /// <summary>
        /// Income minus expenses before the period.
        /// </summary>
        public decimal InitialBalance { get; set; }

        public decimal Income { get; set; }

        public decimal Expenses { get; set; }
    }
}
