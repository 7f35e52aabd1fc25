/*
 * Builds an expenses report per card and period from completed service requests within the
 * report's date range. A criteria query sums request values, grouped by destination and source and
 * optionally by a date projection that a subclass supplies. Each summed row is credited to the
 * destination and to the source when they are card accessors, after the deleted card and
 * organization filters are applied. An item is created once per card, kept in a map for the call,
 * and accumulates totals per date, per card and for the whole report.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;

using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.Reporting;
using Brarovo.Card.Domain.Reporting.ExpensesPerPeriod;

namespace Brarovo.Card.Hibernate.Reporting
{
    public abstract class AbstractExpensesPerPeriodReportBuilder : BaseHibernateReportBuilder, IReportBuilder<ExpensesPerPeriodReport>
    {
        private static readonly ILog Log = LogManager.GetLogger( typeof( HibernateExpensesPerDayReportBuilder ) );

        protected abstract IProjection GetDateProjection();

        public virtual void FillReport( ExpensesPerPeriodReport report )
        {
            Action<ISession> action = session => FillReport( report, session );
            ExecuteReport( action );
        }

        private void FillReport( ExpensesPerPeriodReport report, ISession session )
        {
            // Between includes both ends, so requests exactly at DateFrom or DateTo are counted.
            // Only requests with status Completed are included.
            ICriteria criteria = session.CreateCriteria( typeof( ServiceRequest ), "sr" )
                .Add( Restrictions.Between( "sr.Time", report.DateFrom, report.DateTo ) )
                .Add( Restrictions.Eq( "sr.Status", ServiceRequestStatus.Completed ) );

            FilterServices( report, criteria );

            var projections = Projections.ProjectionList()
                .Add( Projections.Sum( "sr.Value" ).As( "sum" ) )
                .Add( Projections.GroupProperty( "sr.Destination" ).As( "destination" ) )
                .Add( Projections.GroupProperty( "sr.Source" ).As( "source" ) );
            // When the subclass returns a projection, each row must carry year, month and day
            // values that unbox as int. Without a projection, every sum is dated to the day of
            // DateFrom.
            var dateProj = GetDateProjection();
            if ( dateProj != null )
            {
                projections.Add( dateProj );
            }
            criteria.SetProjection( projections )
                .SetResultTransformer( new AliasToEntityMapResultTransformer() )
                .SetFetchMode( "sr.Destination.Owner", FetchMode.Join )
                .SetFetchMode( "sr.Destination.Owner.Organization", FetchMode.Join )
                .SetFetchMode( "sr.Source.Owner", FetchMode.Join )
                .SetFetchMode( "sr.Source.Owner.Organization", FetchMode.Join );

            var data = criteria.List();
            var processed = new Dictionary<CardAccessor, ExpensesPerPeriodItem>();
            var organizationFilter = GetFixedFilter( report.OrganizationsFilter );
            foreach ( IDictionary row in data )
            {
                var destination = row["destination"];
                var source = row["source"];

                // A row whose ends are both non-card objects is logged and skipped. Otherwise its
                // sum goes to each end that is a card, so a transfer between two cards counts the
                // same amount for both.
                if ( !( destination is CardAccessor ) && !( source is CardAccessor ) )
                {
                    Log.Warn( "Neither source nor destination is CardAccessor" );
                    continue;
                }

                var date = dateProj == null ? report.DateFrom.Date : new DateTime( (int)row["year"], (int)row["month"], (int)row["day"] );
                var val = HibernateUtil.GetDecimal( row, "sum" );
                TryProcessCard( report, destination, date, val, organizationFilter, processed );
                TryProcessCard( report, source, date, val, organizationFilter, processed );
            }
        }

        protected void TryProcessCard( ExpensesPerPeriodReport report, object cardObject, DateTime opDate, decimal value, List<Guid> organizationFilter, Dictionary<CardAccessor, ExpensesPerPeriodItem> resultMap )
        {
            if ( cardObject is CardAccessor )
            {
                var card = (CardAccessor)cardObject;
                // Deleted cards are dropped here unless the report asks for them.
                if ( card.IsDeleted && !report.IncludeDeletedCards )
                {
                    return;
                }
                ProcessCard( report, opDate, value, organizationFilter, card, resultMap );
            }
        }

        private static void ProcessCard( ExpensesPerPeriodReport report, DateTime opDate, decimal value, ICollection<Guid> organizationFilter, CardAccessor card, IDictionary<CardAccessor, ExpensesPerPeriodItem> resultMap )
        {
            // With a non-empty organization filter, a card counts only if its active owner has an
            // active organization whose Id is in the filter. Cards that lack either are left out.
            if ( organizationFilter != null && organizationFilter.Count > 0 )
            {
                var owner = card.GetActiveOwner();
                if ( owner == null || owner.GetActiveOrganization() == null )
                {
                    return;
                }

                if ( !organizationFilter.Contains( owner.GetActiveOrganization().Id ) )
                {
                    return;
                }
            }


            ExpensesPerPeriodItem item;
            // The first row for a card creates its item, adds it to the report and records it in
            // the map, so later rows for that card reuse the same item.
            if ( resultMap.ContainsKey( card ) )
            {
                item = resultMap[card];
            }
            else
            {
                item = new ExpensesPerPeriodItem
                {
                    CardNumber = card.Number,
                    CardExternalId = card.ExternalId,
                    CardId = card.Id,
                    IsCardDeleted = card.IsDeleted,

                    Total = 0,
                    PeriodResults = new Dictionary<DateTime, decimal>()
                };

                var owner = card.GetActiveOwner();
                if ( owner != null )
                {
                    item.CardOwnerName = owner.Name;
                    var organization = owner.GetActiveOrganization();
                    if ( organization != null )
                    {
                        item.OrganizationName = organization.Name;
                    }
                }

                report.Items.Add( item );
                resultMap.Add( card, item );
            }

            // Sums for the same card and date merge; for example, 10 and 5 on one day give
            // PeriodResults[day] of 15. The card total and the report total both grow by each
            // value.
            if ( item.PeriodResults.ContainsKey( opDate ) )
            {
                item.PeriodResults[opDate] += value;
            }
            else
            {
                item.PeriodResults.Add( opDate, value );
            }
            item.Total += value;
            report.Total += value;
        }

        /// <summary>
        /// No restriction is added when the normalized list is null or empty, so every service
        /// passes.
        /// </summary>
        private static void FilterCollection( ICollection<Guid> filter, ICriteria criteria, string filterName )
        {
            var ids = GetFixedFilter( filter );
            if ( ids != null && ids.Count > 0 )
            {
                criteria.Add( Restrictions.In( filterName, ids ) );
            }
        }

        /// <summary>
        /// Returns a copy with the first Guid.Empty entry removed, or null for a null or empty
        /// filter. A filter holding only Guid.Empty becomes an empty list, which callers treat as
        /// no filter.
        /// </summary>
        private static List<Guid> GetFixedFilter( ICollection<Guid> filter )
        {
            List<Guid> ids = null;
            if ( filter != null && filter.Count > 0 )
            {
                ids = new List<Guid>( filter );
                if ( ids.Contains( Guid.Empty ) )
                {
                    ids.Remove( Guid.Empty );
                }
            }
            return ids;
        }

        private static void FilterServices( ExpensesPerPeriodReport report, ICriteria criteria )
        {
            FilterCollection( report.ServicesFilter, criteria, "sr.Service.Id" );
        }
    }
}
