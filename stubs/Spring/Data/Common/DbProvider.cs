// Stand-in for Spring.NET's database providers (Spring.Data.Common): an IDbProvider that
// creates its connections through a delegate given by the start.

using System;
using System.Data;

namespace Spring.Data.Common
{
    /// <summary>
    /// IDbProvider whose connections come from a delegate.
    /// </summary>
    public class DbProvider : IDbProvider
    {
        private readonly Func<IDbConnection> connectionFactory;

        /// <summary>
        /// Creates a provider; the delegate must return a new, closed connection each call.
        /// </summary>
        public DbProvider(Func<IDbConnection> connectionFactory)
        {
            if (connectionFactory == null)
            {
                throw new ArgumentNullException("connectionFactory");
            }
            this.connectionFactory = connectionFactory;
        }

        /// <summary>
        /// A new connection from the delegate.
        /// </summary>
        public IDbConnection CreateConnection()
        {
            var connection = connectionFactory();
            if (connection == null)
            {
                throw new InvalidOperationException("The connection delegate returned null.");
            }
            return connection;
        }
    }
}
