/*
 * Defines the stored business entities of the card system, each a BaseRevisionEntity made mostly
 * of plain properties that the repositories load and save. Only two carry logic.
 * Client.GetActiveOrganization hides a deleted organization, and ScheduledTask.UpdateNextExecution
 * rolls the execution time forward by its interval. POSController.ProcessService creates the
 * ServiceRequest rows, and it reads the SystemServicesRegister singleton to decide whether a
 * request also activates or blocks the destination accessor. IntervalType is shared by client
 * notification periods and scheduled tasks.
 */
using System;
using System.Collections.Generic;
using Brarovo.Card.Domain.BO.DB;

namespace Brarovo.Card.Domain.BO
{
    public class Client : BaseRevisionEntity
    {
        public Client()
        {
            // The list starts empty, so NotificationPeriods is never null on a new client and
            // callers can add to it directly.
            NotificationPeriods = new List<IntervalType>();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the notification list exists before
        /// the three given values are assigned; without the : this() the list would stay null.
        /// </summary>
        public Client(LegalPosition legalPosition, string name, Organization organization)
            : this()
        {
            LegalPosition = legalPosition;
            Name = name;
            Organization = organization;
        }

        public string Name { get; set; }

        public string EMail { get; set; }

        public string Code { get; set; }

        public LegalPosition LegalPosition { get; set; }

        public Organization Organization { get; set; }

        public IList<IntervalType> NotificationPeriods { get; set; }

        /// <summary>
        /// The organization, unless it is deleted.
        /// </summary>
        public Organization GetActiveOrganization()
        {
            // Returns null when no organization is set and also when the set one has IsDeleted
            // true, so one null check covers both cases; a client whose organization was deleted
            // reads as having none.
            return Organization != null && !Organization.IsDeleted ? Organization : null;
        }
    }

    /// <summary>
    /// A card type; its template accessor holds the accounts and counters of its cards.
    /// </summary>
    public class AccessorGroup : BaseRevisionEntity
    {
        public string Name { get; set; }

        public Accessor Template { get; set; }
    }

    public class AccountType : BaseRevisionEntity
    {
        public string Name { get; set; }

        public Account Template { get; set; }
    }

    public class CounterType : BaseRevisionEntity
    {
        public CounterType()
        {
            ValueRetrieverTypes = new List<ValueRetrieverType>();
        }

        public string Name { get; set; }

        public bool IsTextValue { get; set; }

        /// <summary>
        /// ValueRetrievers resolves each listed ValueRetrieverType to pick the amount, the sum or
        /// the count when a report shows this counter.
        /// </summary>
        public IList<ValueRetrieverType> ValueRetrieverTypes { get; set; }
    }

    public class ServiceType : BaseRevisionEntity
    {
        public string Name { get; set; }
    }

    public class ScheduledTask : BaseRevisionEntity
    {
        public AccessorGroup Group { get; set; }

        public Service Service { get; set; }

        public Organization Organization { get; set; }

        public IntervalType IntervalType { get; set; }

        public decimal Value { get; set; }

        public DateTime NextExecution { get; set; }

        /// <summary>
        /// Moves NextExecution on by the interval until it lies in the future.
        /// </summary>
        public void UpdateNextExecution()
        {
            // The do-while always moves forward at least once, even when NextExecution is already
            // in the future, and repeats until it passes the current local time. Example: a daily
            // task due yesterday at 09:00 and run today at 10:00 first moves to today 09:00, which
            // is not after now, then to tomorrow 09:00.
            do
            {
                switch (IntervalType)
                {
                    case IntervalType.Day:
                        NextExecution = NextExecution.AddDays(1);
                        break;
                    case IntervalType.Week:
                        NextExecution = NextExecution.AddDays(7);
                        break;
                    // Every interval other than Day and Week counts as one month. AddMonths clamps
                    // to the last day of the month, so a due day of 31 becomes 28 or 29 after
                    // February and stays there.
                    default:
                        NextExecution = NextExecution.AddMonths(1);
                        break;
                }
            }
            while (NextExecution <= DateTime.Now);
        }
    }

    public class RegisteredServer : BaseRevisionEntity
    {
        public string InstanceName { get; set; }

        public DateTime? WhenLastConnected { get; set; }

        public bool? ConnectionErrorEventCreated { get; set; }
    }

    /// <summary>
    /// Singleton naming the services the system runs itself.
    /// </summary>
    public class SystemServicesRegister : BaseRevisionEntity
    {
        public Service SystemActivationService { get; set; }

        public Service SystemBlockService { get; set; }
    }

    /// <summary>
    /// One applied service: the operation feed.
    /// </summary>
    public class ServiceRequest : BaseRevisionEntity
    {
        public Service Service { get; set; }

        public Accountable Source { get; set; }

        public Accountable Destination { get; set; }

        public decimal Value { get; set; }

        public DateTime Time { get; set; }

        public ServiceRequestStatus Status { get; set; }

        public ServiceRequest ParentRequest { get; set; }

        public int OrderIndex { get; set; }

        /// <summary>
        /// POSController sets this true on every request it makes.
        /// </summary>
        public bool IsAbortable { get; set; }

        public bool IsAutomatic { get; set; }

        public Guid? ClientRequestId { get; set; }
    }

    /// <summary>
    /// A service request received from or sent to another server.
    /// </summary>
    public class ExternalServiceRequest : BaseRevisionEntity
    {
        /// <summary>
        /// Holds Guid ids rather than entity references for the request, the parties, the server
        /// and the service.
        /// </summary>
        public Guid ServiceRequestId { get; set; }

        public Guid? SourceId { get; set; }

        public Guid? DestinationId { get; set; }

        public Guid? ExternalServerId { get; set; }

        public Guid? ServiceId { get; set; }

        public ServiceRequestStatus ServiceRequestStatus { get; set; }

        public ExternalServiceRequestStatus Status { get; set; }

        public DateTime ProcessingTime { get; set; }

        public decimal Value { get; set; }
    }
}
