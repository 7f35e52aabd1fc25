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
    }
}
