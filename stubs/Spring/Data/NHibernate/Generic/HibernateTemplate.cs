// Stand-in for Spring.NET's Spring.Data.NHibernate.Generic.HibernateTemplate (Spring.Data.NHibernate).

using System;
using NHibernate;
using Spring.Data.NHibernate.Support;

namespace Spring.Data.NHibernate.Generic
{
    /// <summary>
    /// Hands a callback the session of the thread's transaction, or a short-lived session of its
    /// own when no transaction is running.
    /// </summary>
    public class HibernateTemplate
    {
        /// <summary>
        /// Creates a template over the given factory.
        /// </summary>
        public HibernateTemplate(ISessionFactory sessionFactory)
        {
            if (sessionFactory == null)
            {
                throw new ArgumentNullException("sessionFactory");
            }
            SessionFactory = sessionFactory;
        }

        /// <summary>
        /// The factory the sessions come from.
        /// </summary>
        public ISessionFactory SessionFactory { get; private set; }

        /// <summary>
        /// Runs the action on the thread-bound session; without one, opens a session, runs the
        /// action, flushes and closes it.
        /// </summary>
        public T Execute<T>(Func<ISession, T> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            var holder = SessionHolder.GetBound(SessionFactory);
            if (holder != null)
            {
                return action(holder.Session);
            }

            using (var session = SessionFactory.OpenSession())
            {
                var result = action(session);
                session.Flush();
                return result;
            }
        }
    }
}
