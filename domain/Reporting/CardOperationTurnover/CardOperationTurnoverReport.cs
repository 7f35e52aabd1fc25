using System;
using System.Collections.Generic;

namespace Brarovo.Card.Domain.Reporting.CardOperationTurnover
{
    public class CardOperationTurnoverReport : BasePeriodReport<CardOperationTurnoverItem>
    {
        public bool IncludeDeletedCards { get; set; }

        public bool SkipBalanceBeforeOperation { get; set; }

        /// <summary>
        /// Set by the builder for the pass that sums each card's operations before the period.
        /// </summary>
        public bool CalculateInitialBalances { get; set; }

        /// <summary>
        /// Accessor group ids.
        /// </summary>
        public ICollection<Guid> CardTypesFilter { get; set; }

        public ICollection<Guid> CardsFilter { get; set; }

        public ICollection<Guid> ServicesFilter { get; set; }

        public ICollection<Guid> OrganizationsFilter { get; set; }

        /// <summary>
        /// A copy with the same period, settings and filters and no items.
        /// </summary>
        public CardOperationTurnoverReport Clone()
        {
            return CloneWithoutItems<CardOperationTurnoverReport>();
        }
    }
}
