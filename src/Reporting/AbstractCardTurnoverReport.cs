/*
 * Builds a period turnover report from two SQL queries over the same date range. Rows from the
 * source part reach UpdateItem with income false, and rows from the destination part reach it with
 * income true. Subclasses supply the WHERE filters and a map of extra column aliases to SQL
 * expressions, which are appended to both the select list and the grouping of each query. All rows
 * share one dictionary of items, so UpdateItem can merge both sides of the same key before the
 * items are copied into the report.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;

using NHibernate;
using NHibernate.Transform;

using Brarovo.Card.Domain.Reporting;
using Brarovo.Card.Hibernate.Properties;

namespace Brarovo.Card.Hibernate.Reporting
{
    public abstract class AbstractCardTurnoverReport<TReport,TItem> : BaseHibernateReportBuilder where TReport : BasePeriodReport<TItem>
    {
        protected abstract IDictionary<string, string> GetAdditionalGroupings(TReport report);
        protected abstract string[] GetFilters(TReport report);
        protected abstract TItem UpdateItem(TReport report, IDictionary row, IDictionary<object, TItem> items, bool income);

        protected const string ORG_ID = "OrgId";
        protected const string ORG_NAME = "OrgName";
        protected const string CARD_ID = "CardId";
        protected const string CARD_EXTERNAL_ID = "CardExternalId";
        protected const string CARD_NUMBER = "CardNumber";
        protected const string IS_CARD_DELETED = "IsCardDeleted";
        protected const string REQUEST_ID = "RequestId";
        protected const string TIME = "Time";
        protected const string SERVICE_ID = "ServiceId";
        protected const string SERVICE_NAME = "ServiceName";

        protected const string GROUP_ID = "GroupId";
        protected const string VALUE = "Value";
        protected const string GROUP_NAME = "GroupName";

        /// <summary>
        /// AllGroupings maps result column aliases to the SQL expressions behind them. AllAliases
        /// holds the same pairs plus the accessor group Id and name, and its Add calls would throw
        /// on a repeated key.
        /// </summary>
        protected static readonly IDictionary<string, string> AllGroupings;
        protected static readonly IDictionary<string, string> AllAliases;

        static AbstractCardTurnoverReport()
        {
            AllGroupings = new Dictionary<string, string>
                {
                    { "OrgId", "org.Id" },
                    { "OrgName", "org.Name" },
                    { "CardId", "a.Id" },
                    { "CardExternalId", "a.ExternalId" },
                    { "CardNumber", "cardAcc.Number" },
                    { "IsCardDeleted", "card.IsDeleted" },
                    { "RequestId", "req.Id" },
                    { "Time", "req.Time" },
                    { "ServiceId", "service.Id"},
                    { "ServiceName", "service.Name"},
                };
            
            AllAliases = new Dictionary<string, string>{ 
                    { GROUP_ID, "ag.Id" },
                    { GROUP_NAME, "ag.Name" }
                };
            foreach ( var pair in AllGroupings )
            {
                AllAliases.Add( pair );
            }
        }

        public IDictionary<string, string> AdditionalSelects { get; set; }

        protected virtual StringBuilder GetAdditionalSelect( TReport report )
        {
            var result = new StringBuilder();

            var additionalSelects = GetAdditionalGroupings( report );
            if ( ( additionalSelects != null ) && ( additionalSelects.Count > 0 ) )
            {
                foreach ( var pair in additionalSelects )
                {
                    // Each pair becomes an aliased column; for example, OrgName to org.Name
                    // appends ", org.Name 'OrgName'". A null or empty map yields an empty string,
                    // so the query gets no extra columns.
                    result.AppendFormat( ", {0} '{1}'", pair.Value, pair.Key );
                }
            }
            return result;
        }

        protected string GetAdditionalGrouping( TReport report )
        {
            var result = new StringBuilder();

            var additionalGroupings = GetAdditionalGroupings( report );
            if ( ( additionalGroupings != null ) && ( additionalGroupings.Count > 0 ) )
            {
                foreach ( var pair in additionalGroupings )
                {
                    // Only the expressions are appended, for example ", org.Name", so the grouping
                    // covers the same expressions as the extra select columns.
                    result.AppendFormat( ", {0}", pair.Value );
                }
            }
            return result.ToString();
        }

        protected void BuildReport( TReport report, ISession session )
        {
            var additionalSelect = GetAdditionalSelect( report ).ToString();
            var additionalGrouping = GetAdditionalGrouping( report );

            // The filters go into the first placeholder, and the extra columns and grouping into
            // the next two. The two positional parameters bind the start and end of the report
            // period.
            var query = session.CreateSQLQuery( string.Format( Resources.SelectCardSourcePartQuery, HibernateUtil.And( false, GetFilters( report ) ), additionalSelect, additionalGrouping, 0 ) )
                .SetDateTime( 0, report.DateFrom )
                .SetDateTime( 1, report.DateTo);

            // The alias-to-map transformer turns each row into a dictionary keyed by column alias,
            // which is the form UpdateItem and the alias constants read.
            var result = query.SetResultTransformer( new AliasToEntityMapResultTransformer() ).List();
            var items = new Dictionary<object, TItem>();
            foreach ( IDictionary row in result )
            {
                UpdateItem( report, row, items, false );
            }

            query = session.CreateSQLQuery( string.Format( Resources.SelectCardDestinationPartQuery, HibernateUtil.And( false, GetFilters( report ) ), additionalSelect, additionalGrouping, 0 ) )
                .SetDateTime( 0, report.DateFrom )
                .SetDateTime( 1, report.DateTo);
            result = query.SetResultTransformer( new AliasToEntityMapResultTransformer() ).List();

            foreach ( IDictionary row in result )
            {
                UpdateItem(report, row, items, true);
            }

            // Items are added to the report only after both parts have been merged, in the
            // dictionary's enumeration order.
            foreach ( var pair in items )
            {
                report.Items.Add( pair.Value );
            }
        }
    }
}
