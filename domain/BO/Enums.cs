namespace Brarovo.Card.Domain.BO
{
    /// <summary>
    /// Activity of a card. CardAccessorActivity names the same column's values.
    /// </summary>
    public enum ActivityStatus
    {
        NotActivated = 0,
        Active = 1,
        Deactivated = 2
    }

    /// <summary>
    /// Activity values as the periodic tasks name them; Registered is a card in use.
    /// </summary>
    public enum CardAccessorActivity
    {
        NotActivated = ActivityStatus.NotActivated,
        Registered = ActivityStatus.Active,
        Deactivated = ActivityStatus.Deactivated
    }

    /// <summary>
    /// Status of an accessor, moved by the system activation and block services.
    /// </summary>
    public enum AccessorStatus
    {
        Inactive = 0,
        Active = 1
    }

    public enum ServiceRequestStatus
    {
        Active = 0,
        Completed = 1,
        Aborted = 2
    }

    public enum ExternalServiceRequestStatus
    {
        NotProcessed = 0,
        Success = 1,
        Error = 2
    }

    /// <summary>
    /// Period of scheduled tasks and of client notifications.
    /// </summary>
    public enum IntervalType
    {
        Day = 0,
        Week = 1,
        Month = 2
    }

    public enum LegalPosition
    {
        Individual = 0,
        Legal = 1
    }

    /// <summary>
    /// Which value of a counter a report shows: the amount, the sum or the count.
    /// </summary>
    public enum ValueRetrieverType
    {
        Amount = 0,
        Sum = 1,
        Count = 2
    }

    public enum ServerType
    {
        CardServer = 0,
        ProcessingServer = 1
    }
}
