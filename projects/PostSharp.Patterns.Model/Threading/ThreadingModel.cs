using System.Collections.Generic;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Describes a threading model: whether it is thread-safe and blocking, which accesses it checks, and how objects of
    /// other threading models may be its children.
    /// </summary>
    public abstract class ThreadingModel
    {
        private readonly Dictionary<ThreadingModelIdentifier, ThreadingModelCompatibility> childModels =
            new Dictionary<ThreadingModelIdentifier, ThreadingModelCompatibility>();

        internal ThreadingModel()
        {
        }

        /// <summary>
        /// Declares how children of a given threading model fit under objects of the current model.
        /// </summary>
        internal void AddCompatibleChildModel( ThreadingModelIdentifier childModel, ThreadingModelCompatibility compatibility )
        {
            this.childModels[childModel] = compatibility;
        }

        /// <summary>
        /// Gets a value indicating whether the threading model can leave a thread blocked.
        /// </summary>
        public abstract bool IsBlocking { get; }

        /// <summary>
        /// Gets a value indicating whether the threading model is thread-safe.
        /// </summary>
        public abstract bool IsThreadSafe { get; }

        internal abstract ThreadingModelIdentifier Identifier { get; }

        internal abstract bool RequiresAcquire( bool runtimeVerificationEnabled );

        internal abstract bool RequiresYieldOnEventInvocation { get; }

        internal abstract bool RequiresCheckedReads { get; }

        internal abstract bool RequiresCheckedWrites { get; }

        internal virtual bool RequiresPrivateFields() => true;
    }

    /// <summary>
    /// Identifies the threading models.
    /// </summary>
    internal enum ThreadingModelIdentifier
    {
        None,
        Unknown,
        Any,
        AnyChild,
        Actor,
        Asynchronous,
        Freezable,
        Immutable,
        Monitor,
        Private,
        ReaderWriterSynchronized,
        SemaphoreSlimSynchronized,
        Synchronized,
        ThreadAffine
    }

    /// <summary>
    /// Tells how an object of one threading model fits as the child of an object of another.
    /// </summary>
    internal enum ThreadingModelCompatibility
    {
        Impossible,
        Suboptimal,
        Compatible,
        Bidirectional,
        ReferencingChild,
        ReferencingAny
    }
}
