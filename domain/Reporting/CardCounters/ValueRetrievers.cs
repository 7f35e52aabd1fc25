/*
 * A single shared lookup from ValueRetrieverType to a ValueRetriever built from a lambda over
 * amount, sum and count. Reports get the instance from GetInstance and then call GetValueRetriever
 * for each type.
 */
using System;
using System.Collections.Generic;
using Brarovo.Card.Domain.BO;

namespace Brarovo.Card.Domain.Reporting.CardCounters
{
    /// <summary>
    /// Picks the counter value a report shows for each ValueRetrieverType.
    /// </summary>
    public class ValueRetrievers
    {
        private static readonly ValueRetrievers Instance = new ValueRetrievers();

        private readonly Dictionary<ValueRetrieverType, ValueRetriever> retrievers;

        private ValueRetrievers()
        {
            // Amount and sum arrive nullable and fall back to zero, while count is used as is. For
            // example, amount null, sum 12.5 and count 3 give 0, 12.5 and 3.
            retrievers = new Dictionary<ValueRetrieverType, ValueRetriever>
                {
                    { ValueRetrieverType.Amount, new ValueRetriever((amount, sum, count) => amount ?? 0) },
                    { ValueRetrieverType.Sum, new ValueRetriever((amount, sum, count) => sum ?? 0) },
                    { ValueRetrieverType.Count, new ValueRetriever((amount, sum, count) => count) }
                };
        }

        public static ValueRetrievers GetInstance()
        {
            return Instance;
        }

        public ValueRetriever GetValueRetriever(ValueRetrieverType type)
        {
            ValueRetriever retriever;
            if (!retrievers.TryGetValue(type, out retriever))
            {
                // Any value outside the three mapped ones, such as an undefined integer cast to
                // the enum, throws instead of returning null.
                throw new ArgumentException(string.Format("Unknown value retriever type {0}.", type), "type");
            }
            return retriever;
        }
    }
}
