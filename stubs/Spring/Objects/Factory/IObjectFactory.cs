// Stand-in for Spring.NET's Spring.Objects.Factory.IObjectFactory (Spring.Core).

namespace Spring.Objects.Factory
{
    /// <summary>
    /// Hands out objects by name.
    /// </summary>
    public interface IObjectFactory
    {
        /// <summary>
        /// The object registered under the name; throws when there is none.
        /// </summary>
        object GetObject(string name);
    }
}
