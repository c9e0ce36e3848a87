/*
 * Lets a caller ask an object, by type, for an interface it exposes.
 */
namespace PostSharp.Patterns.DynamicAdvising
{
    public interface IQueryInterface
    {
        T QueryInterface<T>() where T : class;
    }
}
