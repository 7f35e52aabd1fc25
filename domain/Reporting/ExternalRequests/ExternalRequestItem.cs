/*
 * Report row for an ExternalServiceRequest: its nullable source, destination, server and service
 * ids, each paired with a name, plus both statuses, the processing time and the value.
 */
using System;
using Brarovo.Card.Domain.BO;

namespace Brarovo.Card.Domain.Reporting.ExternalRequests
{
    public class ExternalRequestItem
    {
        public Guid Id { get; set; }

        public Guid? SourceId { get; set; }

        public string SourceName { get; set; }

        public Guid? DestinationId { get; set; }

        public string DestinationName { get; set; }

        /// <summary>
        /// External server the request went through.
        /// </summary>
        public Guid? InstanceId { get; set; }

        public string InstanceName { get; set; }

        public Guid? ServiceId { get; set; }

        public string ServiceName { get; set; }

        /// <summary>
        /// ServiceRequestStatus and Status mirror the two status fields of ExternalServiceRequest.
        /// </summary>
        public ServiceRequestStatus ServiceRequestStatus { get; set; }

        public ExternalServiceRequestStatus Status { get; set; }

        public DateTime ProcessingTime { get; set; }

        public decimal Value { get; set; }
    }
}
