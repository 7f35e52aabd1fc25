/*
 * One row of the organization counters report: it pairs an organization's id, external id and name
 * with one counter's id, code, type and decimal value.
 */
using System;

namespace Brarovo.Card.Domain.Reporting.OrganizationCounters
{
    public class OrganizationCountersItem
    {
        /// <summary>
        /// Organization id.
        /// </summary>
        public Guid Id { get; set; }

        public string ExternalId { get; set; }

        public string Name { get; set; }

        public Guid CounterId { get; set; }

        public string CounterCode { get; set; }

        public Guid CounterTypeId { get; set; }

        public string CounterTypeName { get; set; }

        public decimal CounterValue { get; set; }
    }
}
