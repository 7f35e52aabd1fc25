/*
 * Builds one page of events, newest first, filtered by date range and optional event type codes,
 * with names resolved for referenced cards, organizations and server instances. The query and the
 * three name lookups run inside one transaction and fill a single shared id-to-name dictionary.
 * Once the transaction ends, GetItems turns each event into a report item, taking names from that
 * dictionary, and AddItems adds them to the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Domain.BO.DB;
using Brarovo.Card.Domain.BO.Events;
using Brarovo.Card.Domain.Exceptions;
using Brarovo.Card.Domain.Reporting.Events;

namespace Brarovo.Card.Hibernate.Reporting
{
    public class HibernateEventsReportBuilder : BaseHibernateReportBuilder, IEventsReportBuilder
    {
        public void FillReport(EventsReport report)
        {
            var pageNum = report.PageNum;
            // Page numbers are 1-based; zero or negative page numbers and page sizes are rejected
            // before any database access.
            if (pageNum <= 0)
            {
                throw new BusinessProcessException("PageNum should be greater than 0", "Номер страницы должен быть больше 0");
            }

            var pageSize = report.PageSize;
            if (pageSize <= 0)
            {
                throw new BusinessProcessException("PageSize should be greater than 0", "Размер страницы должен быть больше 0");
            }

            var eventCodes = report.EventCodes;
            var dict = new Dictionary<Guid, String>();
            IList<Event> events = null;

            SessionManager.RunTransacted(session =>
                                         {
                                             // The offset skips whole preceding pages: page 3 with
                                             // size 20 starts at row 40 and returns at most 20
                                             // rows.
                                             var criteria = session.CreateCriteria(typeof (Event))
                                                 .SetMaxResults(pageSize)
                                                 .SetFirstResult((pageNum - 1) * pageSize);
                                             // A null or empty code list means no filter on event
                                             // type, so every type is returned.
                                             if (eventCodes != null && eventCodes.Count > 0)
                                             {
                                                 criteria.Add(Restrictions.In("EventTypeCode", eventCodes.ToArray()));
                                             }
                                             // Both bounds are inclusive, so events dated exactly
                                             // DateFrom or DateTo are included.
                                             criteria.Add(Restrictions.Ge("Date", report.DateFrom));
                                             criteria.Add(Restrictions.Le("Date", report.DateTo));
                                             criteria.AddOrder(Order.Desc("Date"));
                                             events = criteria.List<Event>();

                                             // Card numbers, organization names and instance names
                                             // share one dictionary keyed by Guid; each call adds
                                             // names for the ids that its selector pulls from the
                                             // events.
                                             LoadNames<CardAccessor>(session, events, dict, "Number", e => new[] { e.Card });
                                             LoadNames<Organization>(session, events, dict, "Name", e => new[] { e.Organization });
                                             LoadNames<RegisteredServer>(session, events, dict, "InstanceName", e => new[] { e.InstanceId });
                                         });

            AddItems(report.Items, GetItems(events, dict));
        }

        /// <summary>
        /// Virtual so a subclass can change how events map to items; every event yields one item,
        /// and the three names come from the dictionary filled during the query.
        /// </summary>
        protected virtual IList<EventItem> GetItems(IList<Event> events, IDictionary<Guid, string> dict)
        {
            var result = new List<EventItem>();
            foreach (var e in events)
            {
                var item = new EventItem { Id = e.Id, Card = e.Card, CardName = GetName(e.Card, dict), Organization = e.Organization, OrganizationName = GetName(e.Organization, dict), InstanceId = e.InstanceId, InstanceName = GetName(e.InstanceId, dict), Comment = e.Comment, EventTypeCode = e.EventTypeCode, Date = e.Date };
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Returns null for a missing id, and for an id with no row behind it: events keep plain ids.
        /// </summary>
        protected virtual string GetName(Guid? id, IDictionary<Guid, string> dict)
        {
            if (!id.HasValue)
            {
                return null;
            }
            return HibernateUtil.GetName(id, dict);
        }

        /// <summary>
        /// Delegates to HibernateUtil.LoadNames, passing SessionManager.MaxBlockSize as the block
        /// size, and must run inside the open session because it queries entities of type T.
        /// </summary>
        protected virtual void LoadNames<T>(ISession session, IList<Event> events, Dictionary<Guid, string> result, string nameProperty, Func<Event, ICollection<Guid?>> func) where T : class, IEntity
        {
            HibernateUtil.LoadNames<T, Event>(nameProperty, events, func, session, SessionManager.MaxBlockSize, result);
        }
    }
}
