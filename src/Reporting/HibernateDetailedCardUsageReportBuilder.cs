/*
 * Builds one report item per request (card usage event), adding request time, request id and
 * client request id to the base query's columns and grouping. ProcessResult reads each row as a
 * dictionary keyed by column alias and keys items by request id alone. The first row for a request
 * creates and fills the item, and every row for it then goes through UpdateValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Brarovo.Card.Domain.Reporting.CardUsage;

namespace Brarovo.Card.Hibernate.Reporting
{
    public class HibernateDetailedCardUsageReportBuilder : AbstractCardUsageReportBuilder<DetailedCardUsageReport, DetailedCardUsageReportItem>, IDetailedCardUsageReportBuilder
    {
        private const string TimeParam = "Time";
        private const string RequestIdParam = "RequestIdParam";
        private const string ClientRequestIdParam = "ClientRequestIdParam";

        /// <summary>
        /// Several rows can share a request id, for example when grouping yields more than one row
        /// for a request; they collapse into the one item stored under that id.
        /// </summary>
        protected override void ProcessResult(IList result, IDictionary<ItemKey, DetailedCardUsageReportItem> items)
        {
            foreach (IDictionary row in result)
            {
                var requestId = GetGuid(row, RequestIdParam);

                var key = new DetailedCardUsageItemKey(requestId);
                DetailedCardUsageReportItem item;
                if(items.ContainsKey(key))
                {
                    item = items[key];
                }
                else
                {
                    item = FillItem(new DetailedCardUsageReportItem(), row);

                    item.RequestId = requestId;
                    item.Time = HibernateUtil.GetDateTime(row, TimeParam);
                    // A null client request id leaves ClientRequestId at its default value instead
                    // of failing.
                    var clientRequestId = HibernateUtil.GetNullableGuid(row, ClientRequestIdParam);
                    if(clientRequestId != null)
                    {
                        item.ClientRequestId = clientRequestId.Value;
                    }
                    items.Add(key, item);
                }
                UpdateValue(item, row);
            }
        }

        protected override string GetAdditionalSelect()
        {
            // The aliases must match the constants read in ProcessResult.
            return string.Format(
                ", r.Time '{0}', r.Id '{1}', r.ClientRequestId {2} ",
                TimeParam,
                RequestIdParam,
                ClientRequestIdParam);
        }

        /// <summary>
        /// The same three columns as in GetAdditionalSelect must appear here, because
        /// non-aggregated select columns have to be grouped; grouping by r.Id keeps each request in
        /// its own group.
        /// </summary>
        protected override string GetAdditionalGrouping()
        {
            return ", r.Time, r.Id, r.ClientRequestId ";
        }

        private class DetailedCardUsageItemKey : ItemKey
        {
            private Guid RequestId { get; set; }

            public DetailedCardUsageItemKey(Guid requestId)
            {
                RequestId = requestId;
            }

            /// <summary>
            /// Hash and equality depend only on RequestId, matching the one-item-per-request rule
            /// in ProcessResult.
            /// </summary>
            public override int GetHashCode()
            {
                return HibernateUtil.GetHash(RequestId);
            }

            public override bool Equals(object obj)
            {
                if(obj == null || (!(obj is DetailedCardUsageItemKey)))
                {
                    return false;
                }
                var otherObject = (DetailedCardUsageItemKey)obj;
                return HibernateUtil.ObjectsNullOrEqual(RequestId, otherObject.RequestId);
            }
        }
    }
}
