// Stand-in for part of Spring.NET's Spring.Data.NHibernate.Support namespace (Spring.Data.NHibernate):
// the project imports that namespace, and here it holds the thread binding of sessions that
// HibernateTransactionManager and HibernateTemplate share.

using System;
using System.Collections.Generic;
using NHibernate;

namespace Spring.Data.NHibernate.Support
{
    /// <summary>
    /// The session and transaction of the outermost transaction running on a thread, bound per
    /// session factory.
    /// </summary>
    internal sealed class SessionHolder
    {
        [ThreadStatic]
        private static Dictionary<ISessionFactory, SessionHolder> bound;

        public SessionHolder(ISession session, ITransaction transaction)
        {
            Session = session;
            Transaction = transaction;
        }

        public ISession Session { get; private set; }

        public ITransaction Transaction { get; private set; }

        /// <summary>
        /// Set when a joined participant failed; the outermost commit then rolls back instead.
        /// </summary>
        public bool RollbackOnly { get; set; }

        /// <summary>
        /// The holder bound to this thread for the factory, or null.
        /// </summary>
        public static SessionHolder GetBound(ISessionFactory sessionFactory)
        {
            SessionHolder holder;
            if (bound != null && bound.TryGetValue(sessionFactory, out holder))
            {
                return holder;
            }
            return null;
        }

        /// <summary>
        /// Binds the holder to this thread for the factory, replacing any holder bound before.
        /// </summary>
        public static void Bind(ISessionFactory sessionFactory, SessionHolder holder)
        {
            if (bound == null)
            {
                bound = new Dictionary<ISessionFactory, SessionHolder>();
            }
            bound[sessionFactory] = holder;
        }

        /// <summary>
        /// Removes the binding for the factory if it is this holder's.
        /// </summary>
        public static void Unbind(ISessionFactory sessionFactory, SessionHolder holder)
        {
            if (bound != null && GetBound(sessionFactory) == holder)
            {
                bound.Remove(sessionFactory);
            }
        }
    }
}
