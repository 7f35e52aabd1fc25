// Stand-in for Spring.NET's Spring.Context.Support.ContextRegistry (Spring.Core).

using System;

namespace Spring.Context.Support
{
    /// <summary>
    /// The process-wide application context.
    /// </summary>
    public static class ContextRegistry
    {
        private static volatile IApplicationContext context;

        /// <summary>
        /// The registered context; InvalidOperationException when none is registered.
        /// </summary>
        public static IApplicationContext GetContext()
        {
            var current = context;
            if (current == null)
            {
                throw new InvalidOperationException("No application context is registered.");
            }
            return current;
        }

        /// <summary>
        /// Registers the context, replacing the one registered before.
        /// </summary>
        public static void RegisterContext(IApplicationContext applicationContext)
        {
            if (applicationContext == null)
            {
                throw new ArgumentNullException("applicationContext");
            }
            context = applicationContext;
        }
    }
}
