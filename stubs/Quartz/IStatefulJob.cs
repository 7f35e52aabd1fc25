// Stand-in for Quartz.NET 1.x's Quartz.IStatefulJob.

namespace Quartz
{
    /// <summary>
    /// Marks a job the scheduler never runs twice at the same time.
    /// </summary>
    public interface IStatefulJob : IJob
    {
    }
}
