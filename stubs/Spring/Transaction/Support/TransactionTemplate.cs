// Stand-in for Spring.NET's Spring.Transaction.Support.TransactionTemplate (Spring.Data).

using System;

namespace Spring.Transaction.Support
{
    /// <summary>
    /// Runs a callback inside a transaction of its IPlatformTransactionManager: commits when the
    /// callback returns, rolls back and rethrows when it throws.
    /// </summary>
    public class TransactionTemplate
    {
        /// <summary>
        /// Creates a template with Required propagation.
        /// </summary>
        public TransactionTemplate(IPlatformTransactionManager platformTransactionManager)
        {
            if (platformTransactionManager == null)
            {
                throw new ArgumentNullException("platformTransactionManager");
            }
            PlatformTransactionManager = platformTransactionManager;
            PropagationBehavior = TransactionPropagation.Required;
        }

        /// <summary>
        /// The manager the transactions run on.
        /// </summary>
        public IPlatformTransactionManager PlatformTransactionManager { get; private set; }

        /// <summary>
        /// Whether Execute joins a running transaction or starts a new one.
        /// </summary>
        public TransactionPropagation PropagationBehavior { get; set; }

        /// <summary>
        /// Runs the callback in a transaction and returns what it returned.
        /// </summary>
        public object Execute(Func<ITransactionStatus, object> callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }

            var status = PlatformTransactionManager.GetTransaction(PropagationBehavior);
            object result;
            try
            {
                result = callback(status);
            }
            catch (Exception)
            {
                RollbackAfterFailure(status);
                throw;
            }

            PlatformTransactionManager.Commit(status);
            return result;
        }

        /// <summary>
        /// Rolls back after the callback failed; a failing rollback must not hide the callback's
        /// exception, so its own exception is dropped.
        /// </summary>
        private void RollbackAfterFailure(ITransactionStatus status)
        {
            try
            {
                PlatformTransactionManager.Rollback(status);
            }
            catch (Exception)
            {
            }
        }
    }
}
