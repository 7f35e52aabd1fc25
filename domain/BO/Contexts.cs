using System;
using System.Collections.Generic;
using System.Threading;
using NHibernate;

namespace Brarovo.Card.Domain.BO
{
    /// <summary>
    /// The revisions of the transactions open on this thread; the newest gives Revision. Every new
    /// revision is higher than any before it.
    /// </summary>
    public class EntitiesUpdateContext
    {
        private static long lastRevision;

        [ThreadStatic]
        private static EntitiesUpdateContext instance;

        private readonly List<KeyValuePair<ITransaction, long>> revisions = new List<KeyValuePair<ITransaction, long>>();

        public static EntitiesUpdateContext Instance
        {
            get { return instance ?? (instance = new EntitiesUpdateContext()); }
        }

        /// <summary>
        /// The revision of the innermost open transaction, 0 when none is open.
        /// </summary>
        public long Revision
        {
            get { return revisions.Count == 0 ? 0 : revisions[revisions.Count - 1].Value; }
        }

        public static void InitNewRevision(ITransaction transaction)
        {
            long last, next;
            do
            {
                last = Interlocked.Read(ref lastRevision);
                next = Math.Max(last + 1, DateTime.UtcNow.Ticks);
            }
            while (Interlocked.CompareExchange(ref lastRevision, next, last) != last);
            Instance.revisions.Add(new KeyValuePair<ITransaction, long>(transaction, next));
        }

        public static void ReleaseRevision(ITransaction transaction)
        {
            Instance.revisions.RemoveAll(pair => ReferenceEquals(pair.Key, transaction));
        }
    }

    /// <summary>
    /// Per-thread facts about the service requests being made.
    /// </summary>
    public class ServiceRequestContext
    {
        [ThreadStatic]
        private static ServiceRequestContext instance;

        public static ServiceRequestContext Instance
        {
            get { return instance ?? (instance = new ServiceRequestContext()); }
        }

        /// <summary>
        /// True while a job, not a user, makes the requests.
        /// </summary>
        public bool IsAutomatic { get; set; }
    }
}
