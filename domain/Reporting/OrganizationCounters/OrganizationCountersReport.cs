/*
 * Holds the organization counters report: the counter type ids asked for and the result rows.
 * Items starts as an empty list, while CounterTypes starts null.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Card.Domain.Reporting.OrganizationCounters
{
    public class OrganizationCountersReport
    {
        public OrganizationCountersReport()
        {
            Items = new List<OrganizationCountersItem>();
        }

        public ICollection<Guid> CounterTypes { get; set; }

        public List<OrganizationCountersItem> Items { get; set; }
    }
}
