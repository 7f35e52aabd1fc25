// Stand-in for Spring.NET's Spring.Transaction.TransactionPropagation (Spring.Data), reduced to
// the two behaviours this project uses.

namespace Spring.Transaction
{
    /// <summary>
    /// How a transactional callback relates to a transaction already running on the thread.
    /// </summary>
    public enum TransactionPropagation
    {
        /// <summary>
        /// Join the running transaction, or start one when there is none (the default).
        /// </summary>
        Required = 0,

        /// <summary>
        /// Suspend the running transaction, if any, and run in a new session and transaction.
        /// </summary>
        RequiresNew = 1
    }
}
