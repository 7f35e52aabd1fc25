/*
 * Builder contract that fills an EventsReport through FillReport.
 */
namespace Brarovo.Card.Domain.Reporting.Events
{
    public interface IEventsReportBuilder : IReportBuilder<EventsReport>
    {
    }
}
