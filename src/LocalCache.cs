/*
 * Implements an NHibernate cache region as an in-process ConcurrentDictionary that stores each
 * value with the time it was put. Reads return a value only while its age is below a lifetime
 * taken from the Spring context. Expired entries remain stored until they are overwritten or
 * removed. Clear, Destroy, Lock and Unlock have empty bodies, and the async members wrap the
 * synchronous ones.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using NHibernate.Cache;
using Spring.Context.Support;
using Spring.Objects.Factory;

namespace Brarovo.Card.Hibernate
{
    public sealed class LocalCache : ICache
    {
        private readonly string regionName;

        /// <summary>
        /// Resolved once per instance on first Get. If the Spring lookup of
        /// "localCacheObjectLifetime" throws for any reason, a 10-minute default is used.
        /// PublicationOnly lets concurrent first callers each compute the value while only one
        /// result is kept.
        /// </summary>
        private readonly Lazy<TimeSpan> ObjectLifetime = new Lazy<TimeSpan>(
            () =>
            {
                try
                {
                    var objFactory = ContextRegistry.GetContext();
                    return (TimeSpan)objFactory.GetObject("localCacheObjectLifetime");
                }
                catch (Exception)
                {
                    return TimeSpan.FromMinutes(10);
                }
            }, LazyThreadSafetyMode.PublicationOnly);

        private readonly ConcurrentDictionary<object, Tuple<object, DateTime>> cache = new ConcurrentDictionary<object, Tuple<object, DateTime>>();


        public LocalCache(string regionName)
        {
            this.regionName = regionName;
        }

        public object Get(object key)
        {
            Tuple<object, DateTime> res;
            // With a 10-minute lifetime, a value put at time t is returned at t+9 min and gives
            // null from t+10 min on. The entry itself stays in the dictionary.
            if (cache.TryGetValue(key, out res) && DateTime.Now - res.Item2 < ObjectLifetime.Value)
            {
                return res.Item1;
            }

            return null;
        }

        public void Put(object key, object value)
        {
            var newVal = new Tuple<object, DateTime>(value, DateTime.Now);
            // Both the add and the update path store the same freshly stamped tuple, so re-putting
            // a key restarts its lifetime.
            cache.AddOrUpdate(key, newVal, (k, v) => newVal);
        }

        public void Remove(object key)
        {
            Tuple<object, DateTime> dummy;
            cache.TryRemove(key, out dummy);
        }

        public void Clear()
        {
        }

        public void Destroy()
        {
        }

        public void Lock(object key)
        {
        }

        public void Unlock(object key)
        {
        }

        public Task<object> GetAsync(object key, CancellationToken cancellationToken)
        {
            return Task.FromResult(Get(key));
        }

        public Task PutAsync(object key, object value, CancellationToken cancellationToken)
        {
            Put(key, value);
            return Task.CompletedTask;
        }

        public Task RemoveAsync(object key, CancellationToken cancellationToken)
        {
            Remove(key);
            return Task.CompletedTask;
        }

        public Task ClearAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task LockAsync(object key, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task UnlockAsync(object key, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public long NextTimestamp()
        {
            return Timestamper.Next();
        }

        public int Timeout
        {
            // Timestamper.OneMs times 60000 is one minute expressed in NHibernate timestamp units.
            get { return Timestamper.OneMs*60000; }
        }
        
        public string RegionName
        {
            get { return regionName; }
        }
    }
}
