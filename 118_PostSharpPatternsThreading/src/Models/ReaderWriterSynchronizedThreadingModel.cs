namespace PostSharp.Patterns.Threading.Models
{
    /// <summary>
    /// The reader-writer synchronized threading model.
    /// </summary>
    public sealed class ReaderWriterSynchronizedThreadingModel : ThreadingModel
    {
        internal static readonly ReaderWriterSynchronizedThreadingModel Instance = new ReaderWriterSynchronizedThreadingModel();

        private ReaderWriterSynchronizedThreadingModel()
        {
            // Known state
            this.AddCompatibleChildModel( ThreadingModelIdentifier.ReaderWriterSynchronized, ThreadingModelCompatibility.Compatible );

            // Restrict children.
            this.AddCompatibleChildModel( ThreadingModelIdentifier.SemaphoreSlimSynchronized, ThreadingModelCompatibility.Suboptimal );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Asynchronous, ThreadingModelCompatibility.Suboptimal );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Immutable, ThreadingModelCompatibility.Compatible );
            
            // Impossible child states:

            this.AddCompatibleChildModel( ThreadingModelIdentifier.Actor, ThreadingModelCompatibility.Impossible );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Synchronized, ThreadingModelCompatibility.Impossible );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.ThreadAffine, ThreadingModelCompatibility.Impossible );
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
            get { return ThreadingModelIdentifier.ReaderWriterSynchronized; }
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
