using System;
using System.Collections.Generic;

namespace Brarovo.Card.Domain.Reporting.CardInfo
{
    public class CardTurnoverReport : BasePeriodReport<CardTurnoverReportItem>
    {
        public bool GroupByCards { get; set; }

        public bool GroupByOrganizations { get; set; }

        public bool ShowOnlyUsedCards { get; set; }

        public bool IncludeDeletedCards { get; set; }

        /// <summary>
        /// Accessor group ids.
        /// </summary>
        public ICollection<Guid> CardTypesFilter { get; set; }

        public ICollection<Guid> ServicesFilter { get; set; }

        public ICollection<Guid> OrganizationsFilter { get; set; }

        /// <summary>
        /// A copy with the same period, settings and filters and no items.
        /// </summary>
        public CardTurnoverReport Clone()
        {
            return CloneWithoutItems<CardTurnoverReport>();
        }
    }
}
