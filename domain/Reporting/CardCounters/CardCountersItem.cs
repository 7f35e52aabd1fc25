/*
 * Card-counter row extended with one counter's id, code, type and decimal value, so a card with
 * several counters yields one row per counter.
 */
using System;

namespace Brarovo.Card.Domain.Reporting.CardCounters
{
    public class CardCountersItem : AbstractCardCountersItem
    {
        public Guid CounterId { get; set; }

        public string CounterCode { get; set; }

        public Guid CounterTypeId { get; set; }

        public string CounterTypeName { get; set; }

        public decimal CounterValue { get; set; }
    }
}
