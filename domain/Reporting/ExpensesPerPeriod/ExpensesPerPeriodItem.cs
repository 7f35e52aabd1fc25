/*
 * Expense row per card with the owner and organization names, a Total and PeriodResults. The
 * daily, monthly and undetailed expense builders all share this shape.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Card.Domain.Reporting.ExpensesPerPeriod
{
    public class ExpensesPerPeriodItem
    {
        public ExpensesPerPeriodItem()
        {
            // PeriodResults starts empty, never null, so builders can add keys directly.
            PeriodResults = new Dictionary<DateTime, decimal>();
        }

        public Guid CardId { get; set; }

        public string CardExternalId { get; set; }

        public string CardNumber { get; set; }

        public bool IsCardDeleted { get; set; }

        public string CardOwnerName { get; set; }

        public string OrganizationName { get; set; }

        public decimal Total { get; set; }

        /// <summary>
        /// Sums by the first day of their period.
        /// </summary>
        public Dictionary<DateTime, decimal> PeriodResults { get; set; }
    }
}
