/*
 * Wraps NHibernate session and transaction handling in overloads that take or return values, with
 * or without the ISession.
 */
using System;
using NHibernate;
using Brarovo.Card.Domain.BO.DB;

namespace Brarovo.Card.Domain.DAL
{
    /// <summary>
    /// Runs work in transactions; nested calls join the ambient transaction.
    /// </summary>
    public interface ISessionManager
    {
        int MaxBlockSize { get; }
        ISessionFactory SessionFactory { get; }
        IStatelessSession GetStatelessSession();
        void RunTransacted(Action<ISession> action);
        /// <summary>
        /// EntitiesManager.RunTransacted forwards to this overload, and POSController puts its
        /// accessor update and request add inside it.
        /// </summary>
        void RunTransacted(Action action);
        TResult CallTransacted<TResult>(Func<ISession, TResult> action);
        TResult CallTransacted<TResult>(Func<TResult> action);
        TResult CallInNewTransaction<TResult>(Func<ISession, TResult> func);
        void ExecuteNativeUpdate(string query, params object[] parameters);
        void ExecuteUpdate(string queryString);
        long GetMaxRevision<T>() where T : class, IEntity;
    }
}
