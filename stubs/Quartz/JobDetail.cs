// Stand-in for Quartz.NET 1.x's Quartz.JobDetail.

using System;

namespace Quartz
{
    /// <summary>
    /// Describes a job: the IJob type the scheduler creates when the job fires.
    /// </summary>
    public class JobDetail
    {
        /// <summary>
        /// Creates the detail of a job of the given IJob type.
        /// </summary>
        public JobDetail(Type jobType)
        {
            if (jobType == null)
            {
                throw new ArgumentNullException("jobType");
            }
            if (!typeof(IJob).IsAssignableFrom(jobType))
            {
                throw new ArgumentException("The job type must implement Quartz.IJob.", "jobType");
            }
            JobType = jobType;
        }

        /// <summary>
        /// The IJob type to create.
        /// </summary>
        public Type JobType { get; private set; }
    }
}
