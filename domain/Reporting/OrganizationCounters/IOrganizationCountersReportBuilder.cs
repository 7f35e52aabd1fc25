/*
 * Marker interface binding the organization counters report to the generic builder contract.
 */
namespace Brarovo.Card.Domain.Reporting.OrganizationCounters
{
    public interface IOrganizationCountersReportBuilder : IReportBuilder<OrganizationCountersReport>
    {
    }
}
