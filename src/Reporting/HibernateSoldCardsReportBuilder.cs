/*
 * Builds the sold cards report from one SQL query that returns card counts grouped by month, year,
 * activity status and accessor group. Rows for the same month and group are merged into one item,
 * which is created on the first such row and added to the report at that point. Each row's count
 * goes into the item's total and into the bucket for its activity status.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using Brarovo.Card.Domain.Reporting.SoldCards;
using Brarovo.Card.Hibernate.Properties;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.Exceptions;

namespace Brarovo.Card.Hibernate.Reporting
{
    /// <summary>
    /// Строитель отчетов по "проданным" картам через Hibernate.
    /// </summary>
    public class HibernateSoldCardsReportBuilder : BaseHibernateReportBuilder, ISoldCardsReportBuilder
    {
        /// <summary>
        /// Column positions in each SelectSoldCards row.
        /// </summary>
        private const int MonthIndex = 0;
        private const int YearIndex = 1;
        private const int ActivityIndex = 2;
        private const int GroupIdIndex = 3;
        private const int GroupNameIndex = 4;
        private const int CountIndex = 5;

        
        #region Implementation of ISoldCardsReportBuilder

        public void FillReport(SoldCardsReport report)
        {
            IList rows = null;

            ExecuteReport(session =>
                              {
                                  // An empty string means no deletion condition is added;
                                  // otherwise deleted card rows under the alias acbl are excluded.
                                  var deleteStringFilter = report.IncludeDeletedCards
                                                               ? ""
                                                               : HibernateUtil.GetDeletionStringFilter("acbl", false);

                                  var groupsFilter = HibernateUtil.GetFilter(report.AccessorGroups, "gr.Id");
                                  var filter = HibernateUtil.And(false,
                                                                deleteStringFilter,
                                                                groupsFilter);


                                  // The combined filter goes into the {0} placeholder of the SQL
                                  // template, and the date range is bound to positional parameters
                                  // 0 and 1.
                                  rows = session.CreateSQLQuery(string.Format(Resources.SelectSoldCards, filter))
                                      .SetDateTime(0, report.DateFrom).SetDateTime(1, report.DateTo).List();
                              });
            
            if (rows != null)
            {
                // Keys on month and group, so rows that differ only by activity status update the
                // same item.
                var dictionary = new Dictionary<ItemKey, SoldCardsReportItem>(); 
                foreach (object[] row in rows)
                {
                    // Month, year and count are unboxed to int, so the SQL must return 32-bit
                    // integers for them.
                    var month = (int)row[MonthIndex];
                    var year = (int)row[YearIndex];
                    // Each month becomes its first day; a month outside 1 to 12 makes the DateTime
                    // constructor throw.
                    var date = new DateTime(year, month, 1);
                    var groupId = HibernateUtil.GetGuid(row, GroupIdIndex);
                    var activity = (ActivityStatus)row[ActivityIndex];
                    var count = (int) row[CountIndex];

                    var key = new ItemKey(date, groupId);
                    SoldCardsReportItem soldItem;
                    if (dictionary.ContainsKey(key))
                    {
                        soldItem = dictionary[key];
                    }
                    else
                    {
                        // The group name is taken only from the first row seen for a key.
                        var name = HibernateUtil.GetRowItem<string>(row, GroupNameIndex);
                        soldItem = new SoldCardsReportItem
                                       {
                                           Date = date,
                                           GroupId = groupId,
                                           GroupName = name
                                       };
                        // Items are added in the order of first appearance, so report order
                        // follows row order.
                        report.Items.Add(soldItem);
                        dictionary[key] = soldItem;
                    }
                    AddCount(soldItem, activity, count);
                }
            }
        }

        /// <summary>
        /// Adds a row's count to the item's total and to its status bucket. For example, rows
        /// Active 5 and Deactivated 2 for one key give TotalSold 7, Active 5 and Blocked 2. Any
        /// other status is counted only in the total.
        /// </summary>
        private static void AddCount(SoldCardsReportItem item, ActivityStatus activity, int count)
        {
            item.TotalSold += count;
            if (activity == ActivityStatus.Deactivated)
            {
                item.Blocked += count;
            }
            else if (activity == ActivityStatus.Active)
            {
                item.Active += count;
            }
            else if (activity == ActivityStatus.NotActivated)
            {
                item.NotActivated += count;
            }
        }

        #endregion

        

        /// <summary>
        /// Dictionary key that compares by month date and group id; the hash is computed once,
        /// since both fields are readonly.
        /// </summary>
        private class ItemKey
        {
            private readonly DateTime date;

            private readonly Guid groupId;
            
            private readonly int hash;

            public ItemKey(DateTime date, Guid groupId)
            {
                this.date = date;
                this.groupId = groupId;
                hash = date.GetHashCode() + 31*groupId.GetHashCode();
            }

            public override int GetHashCode()
            {
                return hash;
            }

            public override bool Equals(object obj)
            {
                var other = obj as ItemKey;
                // A null or non-ItemKey argument is never equal.
                if (other == null)
                {
                    return false;
                }
                return other.date.Equals(date) && other.groupId.Equals(groupId);
            }
        }
    }
}
