// Stand-in for Quartz.NET 1.x's Quartz.IJob.

namespace Quartz
{
    /// <summary>
    /// Work the scheduler runs when a trigger fires.
    /// </summary>
    public interface IJob
    {
        /// <summary>
        /// Does the job's work.
        /// </summary>
        void Execute(JobExecutionContext context);
    }
}
