/*
 * Contract of every report builder here: FillReport fills the given report in place and returns
 * nothing.
 */
namespace Brarovo.Card.Domain.Reporting
{
    public interface IReportBuilder<T>
    {
        void FillReport(T report);
    }
}
