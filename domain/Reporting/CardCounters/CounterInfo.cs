/*
 * One counter reading: a decimal or a text value, with IsTextValue saying which applies, plus its
 * ValueRetrieverType.
 */
using Brarovo.Card.Domain.BO;

namespace Brarovo.Card.Domain.Reporting.CardCounters
{
    public class CounterInfo
    {
        public string TextValue { get; set; }

        public bool IsTextValue { get; set; }

        public decimal Value { get; set; }

        public ValueRetrieverType ValueRetrieverType { get; set; }
    }
}
