/*
 * Checks the local second-level cache in two ways: through a full data layer, by counting prepared
 * statements, hits and misses on repeated reads; and directly, on a cache region built by
 * LocalCacheProvider, for expiry, removal, clearing and separate regions.
 */
using System;
using System.Reflection;
using System.Threading;
using Brarovo.Card.Domain.BO;
using Brarovo.Card.Hibernate;
using Spring.Context.Support;
using Xunit;

namespace Brarovo.Card.Tests
{
    public class CacheTests
    {
        /// <summary>
        /// Registers the lifetime only when one is given, so null leaves the context without it;
        /// the context is registered before region r is built, since the cache looks its lifetime
        /// up there.
        /// </summary>
        private static LocalCache Cache(object lifetime)
        {
            var context = new StaticApplicationContext();
            if (lifetime != null)
            {
                context.RegisterObject("localCacheObjectLifetime", lifetime);
            }
            ContextRegistry.RegisterContext(context);
            return (LocalCache)new LocalCacheProvider().BuildCache("r", null);
        }

        [Fact]
        public void ReferenceEntityIsReadFromTheCacheInANewSessionUntilItsLifetimeEnds()
        {
            var layer = CardDb.Create(ServerType.CardServer, TimeSpan.FromSeconds(2));
            var repository = layer.Repositories.GetRepository<ServiceType>();
            var id = repository.Add(new ServiceType { Name = "t" }).Id;
            var statistics = layer.SessionFactory.Statistics;
            // Statistics are switched on after the Add, so the counts below cover only the reads.
            statistics.IsStatisticsEnabled = true;

            Assert.Equal("t", repository.GetById(id).Name);
            Assert.Equal(0, statistics.PrepareStatementCount);
            Assert.Equal(1, statistics.SecondLevelCacheHitCount);

            // Sleeps 100 ms past the two-second lifetime, so the next read misses the cache and
            // prepares one statement.
            Thread.Sleep(2100);
            Assert.Equal("t", repository.GetById(id).Name);
            Assert.Equal(1, statistics.PrepareStatementCount);
            Assert.Equal(1, statistics.SecondLevelCacheMissCount);
        }

        [Fact]
        public void PutRestartsTheLifetimeAndAnExpiredEntryIsAMiss()
        {
            // Trace: v1 is put at 0 ms and v2 at 600 ms; at 1200 ms the entry is 600 ms old and
            // hits; at 1800 ms it is 1200 ms old, past the 1000 ms lifetime, and misses.
            var cache = Cache(TimeSpan.FromMilliseconds(1000));
            cache.Put("k", "v1");
            Thread.Sleep(600);
            cache.Put("k", "v2");
            Thread.Sleep(600);
            Assert.Equal("v2", cache.Get("k"));
            Thread.Sleep(600);
            Assert.Null(cache.Get("k"));
        }

        [Fact]
        public void RemoveDropsTheEntryClearKeepsItAndRegionsAreSeparate()
        {
            var cache = Cache(TimeSpan.FromMinutes(1));
            var other = new LocalCacheProvider().BuildCache("other", null);
            cache.Put("a", 1);
            cache.Put("b", 2);
            // Clear runs first, yet b is still read afterwards, while Remove takes only a out of
            // region r.
            cache.Clear();
            cache.Remove("a");

            Assert.Null(cache.Get("a"));
            Assert.Equal(2, cache.Get("b"));
            Assert.Null(other.Get("b"));
        }

        [Fact]
        public void LifetimeFallsBackToTenMinutesWhenTheContextHasNone()
        {
            var cache = Cache(null);
            // Reads the private lazy lifetime through reflection, so this test breaks if that
            // field is renamed or changes type.
            var lifetime = (Lazy<TimeSpan>)typeof(LocalCache).GetField("ObjectLifetime", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cache);
            Assert.Equal(TimeSpan.FromMinutes(10), lifetime.Value);
        }
    }
}
