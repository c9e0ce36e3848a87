namespace PostSharp.Patterns.Threading.Models
{
    /// <summary>
    /// The thread-unsafe threading model.
    /// </summary>
    public class ThreadUnsafeThreadingModel : ThreadingModel
    {
        internal static readonly ThreadUnsafeThreadingModel Instance = new ThreadUnsafeThreadingModel( ThreadingModelCompatibility.Suboptimal );

        internal ThreadUnsafeThreadingModel( ThreadingModelCompatibility actorCompatibility )
        {
            // Known state
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Actor, actorCompatibility );

            // Restrict children.
            this.AddCompatibleChildModel( ThreadingModelIdentifier.SemaphoreSlimSynchronized, ThreadingModelCompatibility.Suboptimal );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Asynchronous, ThreadingModelCompatibility.Suboptimal );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Immutable, ThreadingModelCompatibility.Compatible );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.ThreadAffine, ThreadingModelCompatibility.Compatible );
            
            // Normally compatible child states:

            this.AddCompatibleChildModel( ThreadingModelIdentifier.ReaderWriterSynchronized, ThreadingModelCompatibility.Compatible );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Synchronized, ThreadingModelCompatibility.Compatible );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Unknown, ThreadingModelCompatibility.Impossible );           
        }

        internal override bool RequiresAcquire( bool runtimeVerificationEnabled )
        {
            return runtimeVerificationEnabled;
        }

        /// <summary>
        /// Gets a value indicating whether the current threading model can cause blocking. All threading models that
        /// leave the current thread blocked should return <c>true</c>. <see cref="IsThreadSafe"/> implies <see cref="IsBlocking"/>.
        /// </summary>
        public override bool IsBlocking
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether the current threading model is thread-safe (i.e. it does not need additional protection).
        /// <see cref="IsThreadSafe"/> implies <see cref="IsBlocking"/>.
        /// </summary>
        public override bool IsThreadSafe
        {
            get { return false; }
        }

        internal override ThreadingModelIdentifier Identifier
        {
            get { return ThreadingModelIdentifier.ThreadAffine; }
        }

        internal override bool RequiresYieldOnEventInvocation
        {
            get { return false; }
        }

        internal override bool RequiresCheckedReads
        {
            get { return true; }
        }

        internal override bool RequiresCheckedWrites
        {
            get { return true; }
        }
    }
}
