using System;
using System.Collections.Generic;

namespace Brarovo.Card.Domain.Reporting
{
    public abstract class BasePeriodReport<TItem>
    {
        protected BasePeriodReport()
        {
            Items = new List<TItem>();
        }

        public DateTime DateFrom { get; set; }

        public DateTime DateTo { get; set; }

        public List<TItem> Items { get; set; }

        /// <summary>
        /// A copy with the same period, settings and filters (shared, not copied) and no items.
        /// </summary>
        protected TReport CloneWithoutItems<TReport>() where TReport : BasePeriodReport<TItem>
        {
            var copy = (TReport)MemberwiseClone();
            copy.Items = new List<TItem>();
            return copy;
        }
    }
}
