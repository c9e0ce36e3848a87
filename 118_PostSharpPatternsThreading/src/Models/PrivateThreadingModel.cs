namespace PostSharp.Patterns.Threading.Models
{
    using System.Runtime.CompilerServices;

    /// <summary>
    /// An <see cref="ThreadingModel"/> that does not acquire exclusive locks but that requires that
    /// there is no concurrency in an actor. This model is suitable for actors that do not share
    /// state with other actors, e.g. for worker actors with their private implementation.
    /// </summary>
    public sealed class PrivateThreadingModel : ThreadingModel
    {
        /// <summary>
        /// A singleton instance of the <see cref="PrivateThreadingModel"/> class.
        /// </summary>
        internal static readonly PrivateThreadingModel Instance = new PrivateThreadingModel();

        private PrivateThreadingModel()
        {
        }

        internal override ThreadingModelIdentifier Identifier => ThreadingModelIdentifier.Private;

        internal override bool RequiresYieldOnEventInvocation => false;

        internal override bool RequiresCheckedReads => true;

        internal override bool RequiresCheckedWrites => true;

        internal override bool RequiresAcquire( bool runtimeVerificationEnabled) => false;

        /// <summary>
        /// Returns <see langword="false"/>.
        /// </summary>
        public override bool IsBlocking => false;

        /// <summary>
        /// Returns <see langword="false"/>.
        /// </summary>
        public override bool IsThreadSafe => false;
    }
}
