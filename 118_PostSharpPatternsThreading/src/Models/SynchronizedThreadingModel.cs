namespace PostSharp.Patterns.Threading.Models
{
    /// <summary>
    /// The synchronized threading model.
    /// </summary>
    public sealed class SynchronizedThreadingModel : ThreadingModel
    {
        internal static readonly SynchronizedThreadingModel Instance = new SynchronizedThreadingModel();

        private SynchronizedThreadingModel()
        {
            // Known state
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Synchronized, ThreadingModelCompatibility.Compatible );

            // Restrict children.
            this.AddCompatibleChildModel( ThreadingModelIdentifier.SemaphoreSlimSynchronized, ThreadingModelCompatibility.Suboptimal );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Asynchronous, ThreadingModelCompatibility.Suboptimal );
            
            // Normally compatible child states:

            this.AddCompatibleChildModel( ThreadingModelIdentifier.Immutable, ThreadingModelCompatibility.Compatible );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.ThreadAffine, ThreadingModelCompatibility.Compatible );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Actor, ThreadingModelCompatibility.Impossible );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.ReaderWriterSynchronized, ThreadingModelCompatibility.Compatible );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Unknown, ThreadingModelCompatibility.Impossible );
        }

        internal override bool RequiresAcquire( bool runtimeVerificationEnabled )
        {
            return true;
        }

        /// <summary>
        /// Gets a value indicating whether the current threading model can cause blocking. All threading models that
        /// leave the current thread blocked should return <c>true</c>. <see cref="IsThreadSafe"/> implies <see cref="IsBlocking"/>.
        /// </summary>
        public override bool IsBlocking
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether the current threading model is thread-safe (i.e. it does not need additional protection).
        /// <see cref="IsThreadSafe"/> implies <see cref="IsBlocking"/>.
        /// </summary>
        public override bool IsThreadSafe
        {
            get { return true; }
        }

        internal override ThreadingModelIdentifier Identifier
        {
            get { return ThreadingModelIdentifier.Synchronized; }
        }

        internal override bool RequiresYieldOnEventInvocation
        {
            get { return true; }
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
