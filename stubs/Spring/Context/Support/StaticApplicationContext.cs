// Stand-in for Spring.NET's application contexts (Spring.Context.Support, Spring.Core): a context
// holding named singletons registered by the start.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Spring.Context.Support
{
    /// <summary>
    /// Application context holding objects registered under names.
    /// </summary>
    public class StaticApplicationContext : IApplicationContext
    {
        private readonly ConcurrentDictionary<string, object> objects =
            new ConcurrentDictionary<string, object>(StringComparer.Ordinal);

        /// <summary>
        /// Registers an object under a name, replacing any object registered under it before.
        /// </summary>
        public void RegisterObject(string name, object instance)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }
            objects[name] = instance;
        }

        /// <summary>
        /// The object registered under the name; KeyNotFoundException when there is none.
        /// </summary>
        public object GetObject(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            object instance;
            if (!objects.TryGetValue(name, out instance))
            {
                throw new KeyNotFoundException("No object named '" + name + "' is registered.");
            }
            return instance;
        }
    }
}
