/*
 * Operations list row flattened from a ServiceRequest. It holds the source and destination with
 * their names and deletion flags, the service and its optional type, the status, time and value,
 * and the abortable, automatic and financial flags.
 */
using System;
using Brarovo.Card.Domain.BO;

namespace Brarovo.Card.Domain.Reporting.OperationsList
{
    public class OperationsListItem
    {
        /// <summary>
        /// Service request id.
        /// </summary>
        public Guid Id { get; set; }

        public Guid SourceId { get; set; }

        public string SourceName { get; set; }

        public bool IsSourceDeleted { get; set; }

        public Guid DestinationId { get; set; }

        public string DestinationName { get; set; }

        public bool IsDestinationDeleted { get; set; }

        public Guid ServiceId { get; set; }

        public string ServiceName { get; set; }

        /// <summary>
        /// The only nullable id in the row.
        /// </summary>
        public Guid? ServiceTypeId { get; set; }

        public string ServiceTypeName { get; set; }

        public ServiceRequestStatus ServiceRequestStatus { get; set; }

        public DateTime Time { get; set; }

        public decimal Value { get; set; }

        /// <summary>
        /// IsAbortable and IsAutomatic mirror the ServiceRequest flags that POSController sets.
        /// </summary>
        public bool IsAbortable { get; set; }

        public bool IsAutomatic { get; set; }

        public bool IsFinancial { get; set; }
    }
}
