/*
 * Common card-counter report: filters by counter types and accessor groups, a deleted-cards flag,
 * and an Items list of rows.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Card.Domain.Reporting.CardCounters
{
    public abstract class AbstractCardCountersReport<TItem> where TItem : AbstractCardCountersItem
    {
        protected AbstractCardCountersReport()
        {
            // Items starts empty, never null.
            Items = new List<TItem>();
        }

        public bool IncludeDeletedCards { get; set; }

        public ICollection<Guid> CounterTypes { get; set; }

        public ICollection<Guid> AccessorGroups { get; set; }

        public List<TItem> Items { get; set; }
    }
}
