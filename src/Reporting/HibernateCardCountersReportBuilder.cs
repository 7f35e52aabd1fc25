using System;
using System.Collections.Generic;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.Reporting.CardCounters;

namespace Brarovo.Card.Hibernate.Reporting {
	public class HibernateCardCountersReportBuilder : AbstractCardCountersReportBuilder<CardCountersReport, CardCountersItem>, ICardCountersReportBuilder {
		/// <summary>
		/// Each row becomes exactly one item, in the order the rows arrive; a null row set leaves
		/// the report's items untouched.
		/// </summary>
		protected override void FillItems(Dictionary<Guid, CounterType> counterTypes, CardCountersReport report, System.Collections.IEnumerable rows) {
			if (rows == null)
				return;

			foreach (object[] row in rows) {
				report.Items.Add(GetItem(row));
			}
		}

		/// <summary>
		/// Column positions must match the query's select list; index 24 is read out of order and 9
		/// to 14 hold the counter, with 11 to 14 combined into one validated value.
		/// </summary>
		private static CardCountersItem GetItem(object[] row) {
			var item = new CardCountersItem {
				Id = HibernateUtil.GetGuid(row, 0),
				ExternalId = HibernateUtil.GetRowItem<string>(row, 1),
				Number = HibernateUtil.GetRowItem<string>(row, 2),
				ActivationDate = HibernateUtil.GetNullableDateTime(row, 3),
				DeactivationDate = HibernateUtil.GetNullableDateTime(row, 4),
                WhenActivated = HibernateUtil.GetNullableDateTime(row, 5),
                WhenDeactivated = HibernateUtil.GetNullableDateTime(row, 6),
                WhenBlocked = HibernateUtil.GetNullableDateTime(row, 7),
                WhenUnBlocked = HibernateUtil.GetNullableDateTime(row, 8),
				WhenCreated = HibernateUtil.GetNullableDateTime(row, 24),
				CounterId = HibernateUtil.GetGuid(row, 9),
				CounterCode = HibernateUtil.GetRowItem<string>(row, 10),
				CounterTypeId = HibernateUtil.GetGuid(row, 15),
				CounterTypeName = HibernateUtil.GetRowItem<string>(row, 16),
				AccessorGroupId = HibernateUtil.GetGuid(row, 17),
				AccessorGroupName = HibernateUtil.GetRowItem<string>(row, 18),
				Activity = (ActivityStatus)row[19],
				IsCardDeleted = HibernateUtil.GetBool(row, 20),
				ClienId = HibernateUtil.GetNullableGuid(row, 21),
				ClientName = HibernateUtil.GetRowItem<string>(row, 22),
				CounterValue = CountersUtil.GetValidatedValue(row, 11, 12, 13, 14)
			};
			return item;
		}
	}
}
