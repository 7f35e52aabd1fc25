/*
 * Turns the raw result rows of the card counters query into report items. FillItems walks the rows
 * as object arrays and appends one CardCountersItem per row, built by GetItem from fixed column
 * positions, so the report keeps the row order of the query.
 */
using System;
using System.Collections.Generic;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.Reporting.CardCounters;

namespace Brarovo.Card.Hibernate.Reporting {
	public class HibernateCardCountersReportBuilder : AbstractCardCountersReportBuilder<CardCountersReport, CardCountersItem>, ICardCountersReportBuilder {
		protected override void FillItems(Dictionary<Guid, CounterType> counterTypes, CardCountersReport report, System.Collections.IEnumerable rows) {
			// A null row set leaves report.Items as it was.
			if (rows == null)
				return;

			// Each row must be an object array; any other element type makes the foreach cast
			// throw InvalidCastException.
			foreach (object[] row in rows) {
				report.Items.Add(GetItem(row));
			}
		}

		/// <summary>
		/// Column positions must match the query's select list; the four counter value columns are
		/// combined into one validated value.
		/// </summary>
		private static CardCountersItem GetItem(object[] row) {
			// Every cell goes through a HibernateUtil or CountersUtil helper except Activity,
			// which is cast directly, so that column must hold a boxed value that unboxes to
			// ActivityStatus or the cast throws.
			return new CardCountersItem {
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
				CounterId = HibernateUtil.GetGuid(row, CounterId),
				CounterCode = HibernateUtil.GetRowItem<string>(row, CounterCode),
				CounterTypeId = HibernateUtil.GetGuid(row, TypeId),
				CounterTypeName = HibernateUtil.GetRowItem<string>(row, TypeName),
				AccessorGroupId = HibernateUtil.GetGuid(row, GroupId),
				AccessorGroupName = HibernateUtil.GetRowItem<string>(row, GroupName),
				Activity = (ActivityStatus)row[CardActivity],
				IsCardDeleted = HibernateUtil.GetBool(row, IsCardDeleted),
				ClienId = HibernateUtil.GetNullableGuid(row, ClientId),
				ClientName = HibernateUtil.GetRowItem<string>(row, ClientName),
				CounterValue = CountersUtil.GetValidatedValue(row, DefaultValue, CounterValue, ExpireDate, IsActive)
			};
		}
	}
}
