/*
 * Shared base for the read-only models. Its constructor runs for every derived model and registers
 * Freezable and Immutable as Bidirectional children. The overrides declare no lock acquisition,
 * checked reads and writes, no yield on events, thread safety and non-blocking access.
 */
namespace PostSharp.Patterns.Threading.Models
{
    /// <summary>
    /// Base class for immutable objects.
    /// </summary>
    public abstract class ReadOnlyThreadingModel : ThreadingModel
    {
        internal ReadOnlyThreadingModel()
        {
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Freezable, ThreadingModelCompatibility.Bidirectional );
            this.AddCompatibleChildModel( ThreadingModelIdentifier.Immutable, ThreadingModelCompatibility.Bidirectional );
        }

        /// <summary>
        /// Unlike the actor model, no acquisition is needed, whatever the verification flag.
        /// </summary>
        internal override bool RequiresAcquire( bool runtimeVerificationEnabled ) => false;

        internal override bool RequiresCheckedReads => true;

        internal override bool RequiresCheckedWrites => true;

        internal override bool RequiresYieldOnEventInvocation => false;

        /// <summary>
        /// Returns <see langword="true"/>.
        /// </summary>
        public override bool IsThreadSafe => true;

        /// <summary>
        /// Returns <see langword="false"/>.
        /// </summary>
        public override bool IsBlocking => false;
    }
}
