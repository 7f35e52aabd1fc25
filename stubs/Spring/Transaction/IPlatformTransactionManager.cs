// Stand-in for Spring.NET's Spring.Transaction.IPlatformTransactionManager (Spring.Data).

namespace Spring.Transaction
{
    /// <summary>
    /// Starts, commits and rolls back transactions for TransactionTemplate.
    /// </summary>
    public interface IPlatformTransactionManager
    {
        /// <summary>
        /// Joins or starts a transaction as the propagation asks.
        /// </summary>
        ITransactionStatus GetTransaction(TransactionPropagation propagation);

        /// <summary>
        /// Completes a participation that ended normally. Only a new transaction really commits.
        /// </summary>
        void Commit(ITransactionStatus status);

        /// <summary>
        /// Completes a participation whose work failed. A new transaction rolls back; a joined
        /// one marks the transaction it joined rollback-only.
        /// </summary>
        void Rollback(ITransactionStatus status);
    }
}
