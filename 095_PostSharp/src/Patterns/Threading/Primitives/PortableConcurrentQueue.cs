/*
 * A sealed ConcurrentQueue subclass with only a parameterless constructor. All of its behavior
 * comes from the base class.
 */
namespace PostSharp.Patterns.Threading.Primitives
{
    using ExplicitCrossPackageInternal;
    using System.Collections.Concurrent;

    [ExplicitCrossPackageInternal]
    sealed class PortableConcurrentQueue<T>
        : ConcurrentQueue<T>
    {
        public PortableConcurrentQueue()
        {
        }
    }
}
