/*
 * Describes the actor model as a single shared instance. The private constructor fills its table
 * of compatible child models. The overrides report that a lock must always be acquired, that reads
 * and writes are checked, and that the model is thread-safe and non-blocking.
 */
namespace PostSharp.Patterns.Threading.Models
{
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;

    /// <summary>
    /// An <see cref="ThreadingModel"/> that requires that each object have its own exclusive lock.
    /// </summary>
    public sealed class ActorThreadingModel : ThreadingModel
    {
        /// <summary>
        /// A singleton instance of the <see cref="ActorThreadingModel"/>.
        /// </summary>
        internal static readonly ActorThreadingModel Instance = new ActorThreadingModel();

        /// <summary>
        /// The constructor is private, so Instance is the only object, and its compatibility table
        /// is built once here before any caller can read it.
        /// </summary>
        private ActorThreadingModel()
        {
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Freezable, ThreadingModelCompatibility.Bidirectional );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Immutable, ThreadingModelCompatibility.Bidirectional );

            // Monitor and Private children are registered as ReferencingChild, unlike the
            // Bidirectional pair above.
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Monitor, ThreadingModelCompatibility.ReferencingChild );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Private, ThreadingModelCompatibility.ReferencingChild );

            // The remaining four identifiers, including Actor itself, are all registered as
            // ReferencingAny.
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Any, ThreadingModelCompatibility.ReferencingAny );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.AnyChild, ThreadingModelCompatibility.ReferencingAny );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.None, ThreadingModelCompatibility.ReferencingAny );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Actor, ThreadingModelCompatibility.ReferencingAny );
        }

        /// <summary>
        /// The runtimeVerificationEnabled flag is ignored: acquisition is required whether or not
        /// verification is on.
        /// </summary>
        internal override bool RequiresAcquire( bool runtimeVerificationEnabled) => true;

        /// <summary>
        /// Returns <see langword="false"/>.
        /// </summary>
        public override bool IsBlocking => false;

        /// <summary>
        /// Returns <see langword="true"/>.
        /// </summary>
        public override bool IsThreadSafe => true;

        internal override ThreadingModelIdentifier Identifier => ThreadingModelIdentifier.Actor;

        internal override bool RequiresYieldOnEventInvocation => false;

        internal override bool RequiresCheckedReads => true;

        internal override bool RequiresCheckedWrites => true;

    }
}
