// Stand-in for Spring.NET's Spring.Data.NHibernate.HibernateTransactionManager (Spring.Data.NHibernate).

using System;
using NHibernate;
using Spring.Data.NHibernate.Support;
using Spring.Transaction;

namespace Spring.Data.NHibernate
{
    /// <summary>
    /// Runs transactions on NHibernate: the outermost transaction opens a session, begins an
    /// NHibernate transaction and binds both to the thread; Required callbacks join it and
    /// RequiresNew ones suspend it for a session and transaction of their own.
    /// </summary>
    public class HibernateTransactionManager : IPlatformTransactionManager
    {
        /// <summary>
        /// Creates a manager for the sessions of the given factory.
        /// </summary>
        public HibernateTransactionManager(ISessionFactory sessionFactory)
        {
            if (sessionFactory == null)
            {
                throw new ArgumentNullException("sessionFactory");
            }
            SessionFactory = sessionFactory;
        }

        /// <summary>
        /// The factory whose sessions the transactions run in.
        /// </summary>
        public ISessionFactory SessionFactory { get; private set; }

        /// <summary>
        /// Joins the thread's transaction (Required) or starts a new one.
        /// </summary>
        public ITransactionStatus GetTransaction(TransactionPropagation propagation)
        {
            var current = SessionHolder.GetBound(SessionFactory);
            switch (propagation)
            {
                case TransactionPropagation.Required:
                    if (current != null)
                    {
                        return new Status(current, false, null);
                    }
                    return Begin(null);

                case TransactionPropagation.RequiresNew:
                    if (current != null)
                    {
                        SessionHolder.Unbind(SessionFactory, current);
                    }
                    return Begin(current);

                default:
                    throw new ArgumentOutOfRangeException("propagation", propagation, "Unsupported propagation.");
            }
        }

        /// <summary>
        /// Flushes and commits a new transaction, then closes its session; a joined one is left
        /// to the transaction it joined. A transaction marked rollback-only is rolled back and
        /// an InvalidOperationException is thrown.
        /// </summary>
        public void Commit(ITransactionStatus status)
        {
            var s = Complete(status);
            if (!s.IsNewTransaction)
            {
                return;
            }

            var holder = s.Holder;
            try
            {
                if (holder.RollbackOnly)
                {
                    holder.Transaction.Rollback();
                    throw new InvalidOperationException(
                        "The transaction was rolled back because a callback that joined it failed.");
                }
                holder.Session.Flush();
                holder.Transaction.Commit();
            }
            catch (Exception)
            {
                RollbackQuietly(holder);
                throw;
            }
            finally
            {
                Release(s);
            }
        }

        /// <summary>
        /// Rolls back a new transaction and closes its session; marks a joined one rollback-only.
        /// </summary>
        public void Rollback(ITransactionStatus status)
        {
            var s = Complete(status);
            if (!s.IsNewTransaction)
            {
                s.Holder.RollbackOnly = true;
                return;
            }

            try
            {
                if (s.Holder.Transaction.IsActive)
                {
                    s.Holder.Transaction.Rollback();
                }
            }
            finally
            {
                Release(s);
            }
        }

        private Status Begin(SessionHolder suspended)
        {
            ISession session = null;
            try
            {
                session = SessionFactory.OpenSession();
                var holder = new SessionHolder(session, session.BeginTransaction());
                SessionHolder.Bind(SessionFactory, holder);
                return new Status(holder, true, suspended);
            }
            catch (Exception)
            {
                if (session != null)
                {
                    session.Dispose();
                }
                if (suspended != null)
                {
                    SessionHolder.Bind(SessionFactory, suspended);
                }
                throw;
            }
        }

        private static Status Complete(ITransactionStatus status)
        {
            var s = status as Status;
            if (s == null)
            {
                throw new ArgumentException("The status was not created by a HibernateTransactionManager.", "status");
            }
            if (s.Completed)
            {
                throw new InvalidOperationException("The transaction is already completed.");
            }
            s.Completed = true;
            return s;
        }

        private static void RollbackQuietly(SessionHolder holder)
        {
            try
            {
                if (holder.Transaction.IsActive)
                {
                    holder.Transaction.Rollback();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unbinds the finished transaction, brings back the suspended one and closes the session.
        /// </summary>
        private void Release(Status s)
        {
            SessionHolder.Unbind(SessionFactory, s.Holder);
            if (s.Suspended != null)
            {
                SessionHolder.Bind(SessionFactory, s.Suspended);
            }
            try
            {
                s.Holder.Transaction.Dispose();
            }
            finally
            {
                s.Holder.Session.Dispose();
            }
        }

        /// <summary>
        /// One participation: the holder it runs on, whether it began it, and what it suspended.
        /// </summary>
        private sealed class Status : ITransactionStatus
        {
            public Status(SessionHolder holder, bool isNewTransaction, SessionHolder suspended)
            {
                Holder = holder;
                IsNewTransaction = isNewTransaction;
                Suspended = suspended;
            }

            public SessionHolder Holder { get; private set; }

            public bool IsNewTransaction { get; private set; }

            public SessionHolder Suspended { get; private set; }

            public bool Completed { get; set; }
        }
    }
}
