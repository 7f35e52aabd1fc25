// Stand-in for Spring.NET's Spring.Transaction.ITransactionStatus (Spring.Data).

namespace Spring.Transaction
{
    /// <summary>
    /// One participation in a transaction, handed out by an IPlatformTransactionManager and
    /// given back to it to commit or roll back.
    /// </summary>
    public interface ITransactionStatus
    {
        /// <summary>
        /// True when this participation started the transaction; false when it joined one.
        /// </summary>
        bool IsNewTransaction { get; }
    }
}
