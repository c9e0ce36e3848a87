using PostSharp.Patterns.Model;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// An object that has a threading model, enforced by its <see cref="IConcurrencyController"/>.
    /// </summary>
    public interface IThreadAware
    {
        /// <summary>
        /// Gets the controller that grants access to the object.
        /// </summary>
        IConcurrencyController ConcurrencyController { get; }
    }

    /// <summary>
    /// Extension methods of <see cref="IThreadAware"/>.
    /// </summary>
    public static class ThreadAwareExtensions
    {
        /// <summary>
        /// Acquires access to a thread-aware object from its concurrency controller.
        /// </summary>
        public static void AcquireAccess( this IThreadAware threadAware, ObjectAccessLevel objectAccessLevel, ref ConcurrentAccessToken token )
        {
            threadAware.ConcurrencyController.AcquireAccess( objectAccessLevel, ref token );
        }
    }
}
