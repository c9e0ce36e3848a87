using System.Threading;

namespace PostSharp.Patterns.Threading.Controllers
{
    /// <summary>
    /// Counts the unchecked accesses to an object (<see cref="Model.ObjectAccessLevel.Unchecked"/>); while one is
    /// open, the controller grants every access without checking. Must live in a field of its owner.
    /// </summary>
    internal struct UncheckedStateManager
    {
        private int count;

        public bool IsActive => Volatile.Read( ref this.count ) > 0;

        public void Enter() => Interlocked.Increment( ref this.count );

        public void Exit() => Interlocked.Decrement( ref this.count );
    }

    /// <summary>
    /// Counters of the concurrency controllers, kept when diagnostics are enabled.
    /// </summary>
    internal static class ConcurrencyControllerCounters
    {
        public static long ControllersCreated;
    }
}
