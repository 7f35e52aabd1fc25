// Stand-in for Spring.NET's Spring.Data.Common.IDbProvider (Spring.Data).

using System.Data;

namespace Spring.Data.Common
{
    /// <summary>
    /// Creates connections to the application's database.
    /// </summary>
    public interface IDbProvider
    {
        /// <summary>
        /// A new connection, not yet opened; the caller opens and disposes it.
        /// </summary>
        IDbConnection CreateConnection();
    }
}
