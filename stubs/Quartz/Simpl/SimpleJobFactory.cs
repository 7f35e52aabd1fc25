// Stand-in for Quartz.NET 1.x's Quartz.Simpl.SimpleJobFactory.

using System;
using Quartz.Spi;

namespace Quartz.Simpl
{
    /// <summary>
    /// Creates the job of a fired trigger through the job type's default constructor.
    /// </summary>
    public class SimpleJobFactory
    {
        /// <summary>
        /// A new instance of the bundle's job type.
        /// </summary>
        public virtual IJob NewJob(TriggerFiredBundle bundle)
        {
            if (bundle == null)
            {
                throw new ArgumentNullException("bundle");
            }
            return (IJob) Activator.CreateInstance(bundle.JobDetail.JobType);
        }
    }
}
