/*
 * Wraps the SpinLock struct. Because it is a struct holding a struct, it must stay in one field
 * and not be copied, or the copy gets its own lock state.
 */
namespace PostSharp.Patterns.Threading.Primitives
{
    using ExplicitCrossPackageInternal;
    using System.Threading;

    [ExplicitCrossPackageInternal]
    struct PortableSpinLock
    {
        private SpinLock spinLock;

        public bool IsHeldByCurrentThread
        {
            get { return this.spinLock.IsHeldByCurrentThread; }
        }
         
        /// <summary>
        /// lockTaken should be false on entry and is set to true once the lock is held.
        /// </summary>
        public void Enter( ref bool lockTaken)
        {
            spinLock.Enter(ref lockTaken);
        }

        public void Exit(bool useMemoryBarrier = false)
        {
            spinLock.Exit(useMemoryBarrier);
        }
    }
}
