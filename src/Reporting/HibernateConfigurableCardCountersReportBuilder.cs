/*
 * Builds a per-card counters report, where a card can appear in many rows, one for each counter.
 * FillItems indexes the items already in the report by card id, creates an item the first time a
 * new card id shows up, and then adds each row's counter to that card. Counter values are stored
 * per counter type. A text counter keeps its code as text, and a numeric one gets one computed
 * value for each value retriever configured on its counter type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.Reporting.CardCounters;

namespace Brarovo.Card.Hibernate.Reporting
{
    public class HibernateConfigurableCardCountersReportBuilder : AbstractCardCountersReportBuilder<ConfigurableCardCountersReport, ConfigurableCardCountersItem>, IConfigurableCardCountersReportBuilder
    {
        /// <summary>
        /// Always true here, and FillItems depends on counterTypes holding every TypeId that
        /// appears in the rows, since AddCounterValue looks the type up by index and throws
        /// KeyNotFoundException for a missing one.
        /// </summary>
        protected override bool SelectCounterTypes
        {
            get { return true; }
        }

        protected override void FillItems(Dictionary<Guid, CounterType> counterTypes, ConfigurableCardCountersReport report, IEnumerable rows)
        {
            if (rows == null)
            {
                return;
            }

            // Seeding from report.Items merges rows into items already present instead of adding
            // duplicates; if report.Items holds two items with the same Id, the later one wins in
            // this lookup.
            var existCards = new Dictionary<Guid, ConfigurableCardCountersItem>();
            foreach (ConfigurableCardCountersItem item in report.Items)
            {
                existCards[item.Id] = item;
            }

            foreach (object[] row in rows)
            {
                var cardId = HibernateUtil.GetGuid(row, CardId);
                if (!existCards.ContainsKey(cardId))
                {
                    var item = CreateNewItem(row);
                    existCards.Add(item.Id, item);
                    report.Items.Add(item);
                }
                // Runs for the first row of a card as well as for every later one, so each row
                // contributes exactly one counter type entry.
                AddCounterValue(counterTypes, row, existCards[cardId]);
            }
        }

        /// <summary>
        /// Each call replaces the whole entry for the row's counter type, so when a card has two
        /// rows with the same TypeId, the last one processed wins.
        /// </summary>
        private static void AddCounterValue(IDictionary<Guid, CounterType> typeById, object[] row, ConfigurableCardCountersItem item)
        {
            var counterTypeId = HibernateUtil.GetGuid(row, TypeId);
            if (HibernateUtil.GetBool(row, IsTextValue))
            {
                item.CounterInfoByCounterType[counterTypeId] = new List<CounterInfo> { new CounterInfo { TextValue = HibernateUtil.GetRowItem<string>(row, CounterCode), IsTextValue = true } };
            }
            else
            {
                // The MaxLimit column is read into sum and MinLimit into amount, and GetValue
                // below receives them in the order amount, sum, validated count.
                decimal? sum = HibernateUtil.GetNullableDecimal(row, MaxLimit);
                decimal? amount = HibernateUtil.GetNullableDecimal(row, MinLimit);
                var countUsedWhenCardsUsed = CountersUtil.GetValidatedValue(row, DefaultValue, CounterValue, ExpireDate, IsActive);

                // The entry is created before the loop, so retrievers append to it and a counter
                // type with no retrievers ends with an empty list that is removed below.
                item.CounterInfoByCounterType[counterTypeId] = new List<CounterInfo>();

                var counterType = typeById[counterTypeId];
                foreach (var valueRetrieverType in counterType.ValueRetrieverTypes)
                {
                    var value = ValueRetrievers.GetInstance().GetValueRetriever(valueRetrieverType).GetValue(amount,   sum, countUsedWhenCardsUsed);
                    item.CounterInfoByCounterType[counterTypeId].Add(new CounterInfo { IsTextValue = false, Value = value, ValueRetrieverType = valueRetrieverType });
                }

                // Dropping empty lists keeps a numeric counter type out of the item when it
                // produced no values.
                if (!item.CounterInfoByCounterType[counterTypeId].Any())
                {
                    item.CounterInfoByCounterType.Remove(counterTypeId);
                }
            }
        }

        /// <summary>
        /// Reads only card-level columns, so it is called once per card, from the first row seen
        /// for that card id.
        /// </summary>
        private static ConfigurableCardCountersItem CreateNewItem(object[] row)
        {
            // The Activity cast unboxes the raw column value, which must be of the enum's
            // underlying type, or the cast throws.
            return new ConfigurableCardCountersItem
                   {
                       Id = HibernateUtil.GetGuid(row, CardId),
                       ExternalId = HibernateUtil.GetRowItem<string>(row, CardExternalId),
                       Number = HibernateUtil.GetRowItem<string>(row, CardNumber),
                       ActivationDate = HibernateUtil.GetNullableDateTime(row, ActivationDate),
                       DeactivationDate = HibernateUtil.GetNullableDateTime(row, DeactivationDate),
                       WhenActivated = HibernateUtil.GetNullableDateTime(row, WhenActivated),
                       WhenDeactivated = HibernateUtil.GetNullableDateTime(row, WhenDeactivated),
                       WhenBlocked = HibernateUtil.GetNullableDateTime(row, WhenBlocked),
                       WhenUnBlocked = HibernateUtil.GetNullableDateTime(row, WhenUnBlocked),
                       WhenCreated = HibernateUtil.GetNullableDateTime(row, WhenCreated),
                       AccessorGroupId = HibernateUtil.GetGuid(row, GroupId),
                       AccessorGroupName = HibernateUtil.GetRowItem<string>(row, GroupName),
                       Activity = (ActivityStatus)row[CardActivity],
                       IsCardDeleted = HibernateUtil.GetBool(row, IsCardDeleted),
                       ClienId = HibernateUtil.GetNullableGuid(row, ClientId),
                       ClientName = HibernateUtil.GetRowItem<string>(row, ClientName)
                   };
        }
    }
}
