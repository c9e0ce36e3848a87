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

        /// <summary>
        /// Tells the object that it has become the child of an object whose controller is
        /// <paramref name="parentController"/> (<c>null</c> when it no longer has a parent): a child is accessed
        /// under its parent's controller.
        /// </summary>
        void OnParentControllerChanged( IConcurrencyController parentController );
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
