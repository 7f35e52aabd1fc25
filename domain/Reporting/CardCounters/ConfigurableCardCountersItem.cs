using System;
using System.Collections.Generic;

namespace Brarovo.Card.Domain.Reporting.CardCounters
{
    public class ConfigurableCardCountersItem : AbstractCardCountersItem
    {
        public ConfigurableCardCountersItem()
        {
            CounterInfoByCounterType = new Dictionary<Guid, List<CounterInfo>>();
        }

        /// <summary>
        /// Values of the card's counters, by counter type id.
        /// </summary>
        public Dictionary<Guid, List<CounterInfo>> CounterInfoByCounterType { get; set; }
    }
}
