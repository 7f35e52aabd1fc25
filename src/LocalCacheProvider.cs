/*
 * Cache provider that gives each NHibernate cache region its own LocalCache instance, with Start
 * and Stop doing nothing. The properties argument is not passed on.
 */
using System.Collections.Generic;
using NHibernate.Cache;

namespace Brarovo.Card.Hibernate
{
    public sealed class LocalCacheProvider : ICacheProvider
    {
        public ICache BuildCache(string regionName, IDictionary<string, string> properties)
        {
            return new LocalCache(regionName);
        }

        public long NextTimestamp()
        {
            return Timestamper.Next();
        }

        public void Start(IDictionary<string, string> properties)
        {
        }

        public void Stop()
        {
        }
    }
}
