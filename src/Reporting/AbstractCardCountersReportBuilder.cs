/*
 * Builds a card counters report from two SQL queries, one for account counters and one for
 * accountable counters, run in one transacted session, and then hands each result list to the
 * subclass's FillItems. Each query text comes from resources with a WHERE clause put into its
 * first placeholder. That clause is built from the report's deletion, counter type and accessor
 * group filters. Counter type entities are loaded in the same session only when a subclass
 * overrides SelectCounterTypes to return true, and are passed to FillItems keyed by Id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using NHibernate;

using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.Reporting.CardCounters;
using Brarovo.Card.Hibernate.Properties;

namespace Brarovo.Card.Hibernate.Reporting
{
    public abstract class AbstractCardCountersReportBuilder<T,TItem> : BaseHibernateReportBuilder where T : AbstractCardCountersReport<TItem> where TItem : AbstractCardCountersItem
    {
        /// <summary>
        /// Positions of columns in each object array row of the counter query results. They have to
        /// match the column order of the query texts, and CountersUtil.GetValidatedValue takes such
        /// positions, for example DefaultValue, CounterValue, ExpireDate and IsActive.
        /// </summary>
        protected const int CardId = 0;
        protected const int CardExternalId = 1;
        protected const int CardNumber = 2;
        protected const int ActivationDate = 3;
        protected const int DeactivationDate = 4;
        protected const int WhenActivated = 5;
        protected const int WhenDeactivated = 6;
        protected const int WhenBlocked = 7;
        protected const int WhenUnBlocked = 8;
        protected const int CounterId = 9;
        protected const int CounterCode = 10;
        protected const int DefaultValue = 11;
        protected const int CounterValue = 12;
        protected const int ExpireDate = 13;
        protected const int IsActive = 14;
        protected const int TypeId = 15;
        protected const int TypeName = 16;
        protected const int GroupId = 17;
        protected const int GroupName = 18;
        protected const int CardActivity = 19;
        protected const int IsCardDeleted = 20;
        protected const int ClientId = 21;
        protected const int ClientName = 22;
        protected const int IsTextValue = 23;
        protected const int WhenCreated = 24;
        protected const int MinLimit = 25;
        protected const int MaxLimit = 26;

        protected abstract void FillItems( Dictionary<Guid, CounterType> counterTypes, T report, IEnumerable rows );
        protected virtual EntitiesManager EntitiesManager { get; set; }

        public void FillReport( T report )
        {
            var includeDeleted = report.IncludeDeletedCards;

            // When deleted cards are included, the filter on the acbl alias is an empty string and
            // adds nothing. The filter on the ac alias below is always applied, but only to the
            // account counters query.
            string deletionFilter = includeDeleted ? "" : HibernateUtil.GetDeletionStringFilter( "acbl", false );
            string accountsDeletionFilter = HibernateUtil.GetDeletionStringFilter( "ac", false );
            string counterTypesFilter = HibernateUtil.GetFilter( report.CounterTypes, "ct.Id" );
            string groupsFilter = HibernateUtil.GetFilter( report.AccessorGroups, "gr.Id" );
            ICollection<CounterType> counterTypes = null;

            IList accountCounters = null;
            IList accountableCounters = null;

            // Both lists and the counter types are captured by the lambda, so they are set only
            // once ExecuteReport has run it inside its transaction.
            Action<ISession> action = session =>
                {
                    accountCounters = session.CreateSQLQuery( string.Format( Resources.SelectAccountCounters, HibernateUtil.Where( accountsDeletionFilter, deletionFilter, counterTypesFilter, groupsFilter ) ) ).List();
                    accountableCounters = session.CreateSQLQuery( string.Format( Resources.SelectAccountableCounters, HibernateUtil.Where( deletionFilter, counterTypesFilter, groupsFilter ) ) ).List();
                    if ( SelectCounterTypes )
                    {
                        // A null or empty counter type selection loads every counter type rather
                        // than none.
                        if ( report.CounterTypes != null && report.CounterTypes.Any() )
                        {
                            counterTypes = EntitiesManager.GetAllByIds<CounterType>( report.CounterTypes );
                        }
                        else
                        {
                            counterTypes = EntitiesManager.GetAll<CounterType>();
                        }
                    }
                };
            ExecuteReport( action );

            // Indexer assignment keeps the last entity for a repeated Id instead of throwing. When
            // SelectCounterTypes is false, the map stays empty.
            var counterTypesIdToType = new Dictionary<Guid, CounterType>();
            if ( counterTypes != null )
            {
                foreach ( var counterType in counterTypes )
                {
                    counterTypesIdToType[counterType.Id] = counterType;
                }                
            }
            // Account counters are filled before accountable counters, and both go into the same
            // report.
            FillItems( counterTypesIdToType, report, accountCounters );
            FillItems( counterTypesIdToType, report, accountableCounters );
        }

        protected virtual bool SelectCounterTypes
        {
            get
            {
                return false;
            }
        }
    }
}
