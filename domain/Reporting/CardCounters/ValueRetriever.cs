using System;

namespace Brarovo.Card.Domain.Reporting.CardCounters
{
    /// <summary>
    /// Gets one of a counter's values from its amount, sum and count.
    /// </summary>
    public class ValueRetriever
    {
        private readonly Func<decimal?, decimal?, decimal, decimal> retrieve;

        internal ValueRetriever(Func<decimal?, decimal?, decimal, decimal> retrieve)
        {
            this.retrieve = retrieve;
        }

        public decimal GetValue(decimal? amount, decimal? sum, decimal count)
        {
            return retrieve(amount, sum, count);
        }
    }
}
