/*
 * Period report for card usage. It adds filters over card types, services and counteragent
 * organizations, and a deleted-cards switch, to what BasePeriodReport provides.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Card.Domain.Reporting.CardUsage
{
    public abstract class AbstractCardUsageReport<TItem> : BasePeriodReport<TItem> where TItem : AbstractCardUsageItem
    {
        /// <summary>
        /// Accessor group ids.
        /// </summary>
        public ICollection<Guid> CardTypesFilter { get; set; }

        public ICollection<Guid> ServicesFilter { get; set; }

        /// <summary>
        /// Counteragent ids.
        /// </summary>
        public ICollection<Guid> OrganizationsFilter { get; set; }

        public bool IncludeDeletedCards { get; set; }
    }
}
