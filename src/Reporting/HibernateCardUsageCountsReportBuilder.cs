/*
 * Builds card-usage-count report rows from one native SQL query. The query text comes from a
 * resource template filled with an AND-combined filter on deletion, accessor groups and services,
 * and it takes the date range as positional parameters. Each returned row is read by column
 * position and turned into one report item, with no merging.
 */
using System.Collections;
using System.Collections.Generic;
using Brarovo.Card.Domain.Reporting.CardUsageCounts;
using Brarovo.Card.Hibernate;
using Brarovo.Card.Hibernate.Properties;
using Brarovo.Card.Domain;
using NHibernate;

namespace Brarovo.Card.Hibernate.Reporting
{
    public class HibernateCardUsageCountsReportBuilder : BaseHibernateReportBuilder, ICardUsageCountsReportBuilder
    {
        /// <summary>
        /// These positions must match the column order of the SELECT in
        /// Resources.SelectCardUsageCounts; reordering either side silently swaps values or breaks
        /// the int casts below.
        /// </summary>
        private const int GroupIdIndex = 0;
        private const int GroupNameIndex = 1;
        private const int CardsCountIndex = 2;
        private const int UsagesPerCardCountIndex = 3;
        private const int TotalUsagesCountIndex = 4;

        public void FillReport(CardUsageCountsReport report)
        {
            IList rows = null;
            ExecuteReport(session =>
                          {
                              // An empty string stands for "no deletion filter", so deleted cards
                              // are included only when the report asks for them.
                              var whereDeletedCards = report.IncludeDeletedCards ? string.Empty : HibernateUtil.GetDeletionStringFilter("acbl", false);
                              var whereGroups = HibernateUtil.GetFilter(report.AccessorGroups, "gr.Id");
                              var whereService = HibernateUtil.GetFilter(report.Services, "req.ServiceId");
                              // The combined filter is substituted into the resource template with
                              // string.Format, so any literal braces in that template must be
                              // doubled.
                              var sql = string.Format(Resources.SelectCardUsageCounts, HibernateUtil.And(false, whereDeletedCards, whereGroups, whereService));
                              // Parameter 0 is DateFrom and parameter 1 is DateTo, bound by
                              // position to the placeholders in the template.
                              rows = session.CreateSQLQuery(sql).SetDateTime(0, report.DateFrom).SetDateTime(1, report.DateTo).List();
                          });
            // rows stays null if the callback never assigns it, and the report is then left
            // without new items.
            if (rows != null) 
                foreach (object[] row in rows)
                {
                    var groupId = HibernateUtil.GetGuid(row, GroupIdIndex);
                    // These unboxing casts need each count column to come back as a 32-bit
                    // integer; any other numeric type throws InvalidCastException.
                    var usagesPerCardCount = (int)row[UsagesPerCardCountIndex];
                    var cardsCount = (int)row[CardsCountIndex];
                    var totalUsagesCount = (int)row[TotalUsagesCountIndex];
                    var groupName = HibernateUtil.GetRowItem<string>(row, GroupNameIndex);
                    report.Items.Add(new CardUsageCountsReportItem
                                     {
                                         GroupId = groupId,
                                         GroupName = groupName,
                                         UsagesPerCardCount = usagesPerCardCount,
                                         CardsCount = cardsCount,
                                         TotalUsagesCount = totalUsagesCount
                                     });
                }
        }
    }
}
