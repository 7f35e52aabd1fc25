/*
 * Builds an hourly visits report from entries to the "came" service and the "left" service, both
 * looked up by external id. Three SQL queries run in one session: counts before DateFrom, counts
 * per date and hour in the range, and distinct came counts per date and hour. The counts before
 * DateFrom give the starting number present. The hourly counts are then walked hour by hour to
 * keep a running present count, and report.Items is filled by date and by hour 1 to 24, while
 * MinHour and MaxHour are tracked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NHibernate;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.DAL;
using Brarovo.Card.Domain.Exceptions;
using Brarovo.Card.Domain.Reporting.Visits;
using Brarovo.Card.Hibernate.Properties;

namespace Brarovo.Card.Hibernate.Reporting
{
	/// <summary>
	/// Строитель отчетов по посещениям через Hibernate.
	/// </summary>
	public class HibernateVisitsReportBuilder : BaseHibernateReportBuilder, IVisitsReportBuilder
	{
		/// <summary>
		/// Column positions; the initial rows use the first two, while the hourly and distinct rows
		/// also carry a date at 2 and a zero-based hour at 3.
		/// </summary>
		private const int ServiceIdIndex = 0;

		private const int CountIndex = 1;

		private const int DateIndex = 2;

		private const int HourIndex = 3;

		/// <summary>
		/// Supplies the repository used to resolve the two services inside the report session.
		/// </summary>
		protected virtual EntitiesManager EntitiesManager { get; set; }

		/// <summary>
		/// Key for one hour of one day, where hour is the zero-based hour from the queries.
		/// </summary>
		private class ItemKey
		{
			private readonly DateTime date;

			private readonly int hour;
			
			private readonly int hash;

			public ItemKey(DateTime date, int hour)
			{
				this.date = date;
				this.hour = hour;
				hash = hour + 31 * date.GetHashCode();
			}

			public override int GetHashCode()
			{
				return hash;
			}

			public override bool Equals(object obj)
			{
				var other = obj as ItemKey;
				if (other == null)
				{
					return false;
				}
				return other.date.Equals(date) && other.hour == hour;
			}
		}

		/// <summary>
		/// Counts for one hour: Came and Left are raw entry counts, and CameDistinct is the
		/// distinct came count.
		/// </summary>
		private class ItemValue
		{
			public int Came { get; set; }

			public int Left { get; set; }

			public int CameDistinct { get; set; }
		}

		#region Implementation of IVisitsReportBuilder

		public void FillReport(VisitsReport report)
		{
			IList initialRows = null;
			IList rows = null;
			IList distinctCameRows = null;
			// Both ids stay Guid.Empty until the lambda assigns them.
			var cameServiceId = Guid.Empty;
			var leftServiceId = Guid.Empty;
			ExecuteReport(session =>
			              	{
			              		// The cast requires the Service repository to implement
			              		// IServiceRepository.
			              		var repository = (IServiceRepository)EntitiesManager.GetRepository<Service>();
                                cameServiceId = repository.GetUniqueByExternalId<Service>(report.CameServiceExternalId).Id;
                                leftServiceId = repository.GetUniqueByExternalId<Service>(report.LeftServiceExternalId).Id;

			              		var deleteStringFilter = report.IncludeDeletedCards
																   ? ""
																   : HibernateUtil.GetDeletionStringFilter("acbl", false);

			              		var groupsFilter = HibernateUtil.GetFilter(report.AccessorGroups, "gr.Id");
			              		var filter = HibernateUtil.And(false, deleteStringFilter, groupsFilter);

			              		// Counts before the range: it binds both service ids and DateFrom
			              		// only, with no end date.
			              		initialRows = session.CreateSQLQuery(string.Format(Resources.SelectInitialCounts, filter))
                                    .SetGuid(0, cameServiceId)
                                    .SetGuid(1, leftServiceId)
                                    .SetDateTime(2, report.DateFrom)
			              			.List();
			              		rows = session.CreateSQLQuery(string.Format(Resources.SelectCountsPerHour, filter))
                                    .SetGuid(0, cameServiceId)
			              			.SetGuid(1, leftServiceId)
			              			.SetDateTime(2, report.DateFrom)
			              			.SetDateTime(3, report.DateTo)
			              			.List();
			              		// Only the came service id is bound, since only arrivals are
			              		// counted as distinct.
			              		distinctCameRows = session.CreateSQLQuery(string.Format(Resources.SelectDistinctCamePerHour, filter))
                                    .SetGuid(0, cameServiceId)
			              			.SetDateTime(1, report.DateFrom)
			              			.SetDateTime(2, report.DateTo)
			              			.List();
			              	});

			int initialCame = 0;
			int initialLeft = 0;
			if (initialRows != null)
			{
				foreach (object[] row in initialRows)
				{
					var serviceId = HibernateUtil.GetGuid(row, ServiceIdIndex);
					var count = (int)row[CountIndex];
					// A row with a service id that is neither of the two throws here.
					if (IsCameService(serviceId, cameServiceId, leftServiceId))
					{
						// Plain assignment, so if several rows share a service, the last one wins.
						initialCame = count;
					}
					else
					{
						initialLeft = count;
					}
				}
			}
			// For example, 120 came and 100 left before DateFrom gives 20 present at the start.
			int initialPresent = initialCame - initialLeft;

			// The running present count for each hour is built on this starting value.
			Dictionary<ItemKey, ItemValue> initialDataItems = GetInitialDataItems(cameServiceId, leftServiceId, rows, distinctCameRows);
			FillReportItems(report, initialDataItems, initialPresent);
		}

		/// <summary>
		/// Walks every hour of every day from DateFrom's date, carrying the present count forward
		/// across hours and days.
		/// </summary>
		private static void FillReportItems(VisitsReport report, IDictionary<ItemKey, ItemValue> items, int initialPresent)
		{
			var date = report.DateFrom.Date;
			// These start reversed so the first stored hour sets both; if nothing is stored,
			// MinHour stays 24 and MaxHour stays 1.
			report.MinHour = 24;
			report.MaxHour = 1;
			// Compares each midnight with DateTo including its time, so the last day is covered
			// when DateTo is at or after its midnight.
			while (date <= report.DateTo)
			{
				for (int hour = 1; hour <= 24; ++hour)
				{
					// Report hour 1 reads query hour 0, so the report's hours run from 1 to 24.
					var key = new ItemKey(date, hour - 1);
					var value = new VisitsReportItem();
					if (items.ContainsKey(key))
					{
						var counts = items[key];
						value.CameCount = counts.CameDistinct;
						// With 20 present, 5 came and 3 left, the hour shows 22, and 22 is carried
						// on; CameCount shows the distinct arrivals, not the raw 5.
						value.PresentCount = initialPresent + counts.Came - counts.Left;
						initialPresent = value.PresentCount;
					}
					else
					{
						// An hour without rows keeps the previous present count and shows 0 came.
						value.PresentCount = initialPresent;
					}
					if (value.CameCount < 0 || value.PresentCount < 0)
					{
						throw new BusinessProcessException(string.Format("Came count and present count must not be less than 0: came - {0}, present - {1}.", value.CameCount, value.PresentCount));
					}
					// Hours where both counts are zero are left out of report.Items.
					if (value.CameCount != 0 || value.PresentCount != 0)
					{
						if (!report.Items.ContainsKey(date))
						{
							report.Items[date] = new Dictionary<int, VisitsReportItem>();
						}
						report.Items[date][hour] = value;
						if (hour > report.MaxHour)
						{
							report.MaxHour = hour;
						}
						if (hour < report.MinHour)
						{
							report.MinHour = hour;
						}
					}
				}
				date = date.AddDays(1);
			}
		}

		/// <summary>
		/// Merges the hourly rows and distinct rows into one dictionary keyed by date and hour.
		/// </summary>
		private static Dictionary<ItemKey, ItemValue> GetInitialDataItems(Guid cameServiceId, Guid leftServiceId, IList rows,
																		  IList distinctCameRows)
		{
			var items = new Dictionary<ItemKey, ItemValue>();
			if (rows != null)
			{
				foreach (object[] row in rows)
				{
					ItemValue item = GetItem(items, row);
					var serviceId = HibernateUtil.GetGuid(row, ServiceIdIndex);
					var count = (int) row[CountIndex];
					if (IsCameService(serviceId, cameServiceId, leftServiceId))
					{
						// Assignment rather than addition, so a repeated key and service pair
						// keeps the last count.
						item.Came = count;
					}
					else
					{
						item.Left = count;
					}
				}
			}
			if (distinctCameRows != null)
			{
				foreach (object[] row in distinctCameRows)
				{
					ItemValue item = GetItem(items, row);
					// Distinct rows are not checked by service id; their count only sets
					// CameDistinct.
					var count = (int) row[CountIndex];
					item.CameDistinct = count;
				}
			}
			return items;
		}

		/// <summary>
		/// Returns the counts for the row's date and hour, creating and storing an empty entry on
		/// first use.
		/// </summary>
		private static ItemValue GetItem(IDictionary<ItemKey, ItemValue> items, object[] row)
		{
			var date = HibernateUtil.GetDateTime(row, DateIndex);
			// The hour column is unboxed to int, so the SQL must return a 32-bit integer.
			var hourOfDay = (int) row[HourIndex];
			var key = new ItemKey(date, hourOfDay);
			ItemValue result;
			if (items.ContainsKey(key))
			{
				result = items[key];
			}
			else
			{
				result = new ItemValue();
				items[key] = result;
			}
			return result;
		}

		/// <summary>
		/// The came id is checked first, so if both ids were equal every row would count as came;
		/// any other id throws.
		/// </summary>
		private static bool IsCameService(Guid serviceId, Guid cameServiceId, Guid leftServiceId)
		{
			if (cameServiceId.Equals(serviceId))
			{
				return true;
			}
			if (leftServiceId.Equals(serviceId))
			{
				return false;
			}
			throw new BusinessProcessException(string.Format("Unknown service id {0}. Expected {1} or {2}", serviceId, cameServiceId, leftServiceId));
		}

		#endregion
	}
}
