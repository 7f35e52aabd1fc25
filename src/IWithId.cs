/*
 * Gives an object a read-only identifier of type T.
 */
namespace Brarovo.Card.Hibernate
{
    public interface IWithId<out T>
    {
       T Id { get; }
    }
}
