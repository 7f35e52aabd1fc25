// Stand-in for Spring.NET's Spring.Context.IApplicationContext (Spring.Core).

using Spring.Objects.Factory;

namespace Spring.Context
{
    /// <summary>
    /// The application's object container.
    /// </summary>
    public interface IApplicationContext : IObjectFactory
    {
    }
}
