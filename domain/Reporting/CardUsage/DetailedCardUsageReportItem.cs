/*
 * Usage row for one request, adding its id, its client request id and its time.
 */
using System;

namespace Brarovo.Card.Domain.Reporting.CardUsage
{
    public class DetailedCardUsageReportItem : AbstractCardUsageItem
    {
        public Guid RequestId { get; set; }

        public Guid ClientRequestId { get; set; }

        public DateTime Time { get; set; }
    }
}
