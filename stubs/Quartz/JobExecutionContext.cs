// Stand-in for Quartz.NET 1.x's Quartz.JobExecutionContext.

namespace Quartz
{
    /// <summary>
    /// What a job is given when it runs; the project's jobs read nothing from it.
    /// </summary>
    public class JobExecutionContext
    {
    }
}
