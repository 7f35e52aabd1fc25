// Stand-in for Quartz.NET 1.x's Quartz.Spi.TriggerFiredBundle.

using System;

namespace Quartz.Spi
{
    /// <summary>
    /// What the scheduler hands the job factory when a trigger fires.
    /// </summary>
    public class TriggerFiredBundle
    {
        /// <summary>
        /// Creates a bundle for the job that fires.
        /// </summary>
        public TriggerFiredBundle(JobDetail jobDetail)
        {
            if (jobDetail == null)
            {
                throw new ArgumentNullException("jobDetail");
            }
            JobDetail = jobDetail;
        }

        /// <summary>
        /// The job that fires.
        /// </summary>
        public JobDetail JobDetail { get; private set; }
    }
}
