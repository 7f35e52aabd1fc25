/*
 * Builds the organization counters report from two HQL queries, one for account counters and one
 * for accountable counters. Both are limited by the same counter-type filter and share one row
 * layout. Rows from the account query are added first, then rows from the accountable query, each
 * as a separate item.
 */
using System;
using System.Collections;
using Brarovo.Card.Domain.Reporting.OrganizationCounters;
using Brarovo.Card.Hibernate.Properties;

namespace Brarovo.Card.Hibernate.Reporting
{
	/// <summary>
	/// Строитель отчетов по счетчикам организаций через Hibernate.
	/// </summary>
	public class HibernateOrganizationCountersReportBuilder : BaseHibernateReportBuilder, IOrganizationCountersReportBuilder
	{
		/// <summary>
		/// Column positions shared by both queries' rows; the two templates must select columns in
		/// this order.
		/// </summary>
		private const int OrgId = 0;

		private const int OrgExternalId = 1;

		private const int OrgName = 2;

		private const int CounterId = 3;

		private const int CounterCode = 4;

		private const int DefaultValue = 5;

		private const int CounterValue = 6;

		private const int ExpireDate = 7;

		private const int IsActive = 8;

		private const int TypeId = 9;

		private const int TypeName = 10;

		#region Implementation of IOrganizationCountersReportBuilder

		public virtual void FillReport(OrganizationCountersReport report)
		{
			// The filter text is inserted into both templates with string.Format, so each template
			// needs a {0} placeholder for it.
			var counterTypesFilter = HibernateUtil.GetFilter(report.CounterTypes, "ct.Id", false);
			IList accountCounters = null;
			IList accountableCounters = null;
			// Both lists are captured by the lambda and assigned only when ExecuteReport runs it.
			Action<NHibernate.ISession> action =
				session =>
				{
					accountCounters = session.CreateQuery(
						string.Format(Resources.SelectOrgAccountCounters, counterTypesFilter))
						.List();
					accountableCounters = session.CreateQuery(
						string.Format(Resources.SelectOrgAccountableCounters, counterTypesFilter))
						.List();
				};
			ExecuteReport(action);
			// Rows are appended without merging, so one organization can appear once per counter
			// row across both lists.
			FillItems(report, accountCounters);
			FillItems(report, accountableCounters);
		}

		private static void FillItems(OrganizationCountersReport report, IEnumerable rows)
		{
			// Covers a list that the action left unassigned.
			if (rows == null)
			{
				return;
			}
			foreach (object[] row in rows)
			{
				report.Items.Add(GetItem(row));
			}
		}

		private static OrganizationCountersItem GetItem(object[] row)
		{
			return new OrganizationCountersItem
			             	{
			             		Id = HibernateUtil.GetGuid(row, OrgId),
			             		ExternalId = HibernateUtil.GetRowItem<string>(row, OrgExternalId),
			             		Name = HibernateUtil.GetRowItem<string>(row, OrgName),
			             		CounterId = HibernateUtil.GetGuid(row, CounterId),
			             		CounterCode = HibernateUtil.GetRowItem<string>(row, CounterCode),
			             		CounterTypeId = HibernateUtil.GetGuid(row, TypeId),
			             		CounterTypeName = HibernateUtil.GetRowItem<string>(row, TypeName),
			             		CounterValue = CountersUtil.GetValidatedValue(row, DefaultValue, CounterValue, ExpireDate, IsActive),
			             	};
		}

		#endregion
	}
}
