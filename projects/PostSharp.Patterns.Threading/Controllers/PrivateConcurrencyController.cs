/*
 * Implements the controller of the private threading model as one shared instance that grants
 * every access without a lock. Acquiring clears the caller's token instead of filling it, and
 * every asynchronous method returns an awaiter with no pending operation, which reports completed
 * at once and runs continuations inline.
 */
using PostSharp.Patterns.Model;

namespace PostSharp.Patterns.Threading.Controllers
{
    /// <summary>
    /// Controller of the private threading model, which takes no lock: every access is granted.
    /// </summary>
    internal sealed class PrivateConcurrencyController : ConcurrencyController
    {
        /// <summary>
        /// The constructor is private, so this instance is the only one.
        /// </summary>
        public static readonly PrivateConcurrencyController Instance = new PrivateConcurrencyController();

        private PrivateConcurrencyController()
        {
        }

        public override bool IsSharable => false;

        public override bool IsReadOnly => false;

        public override ThreadingModel ThreadingModel => ThreadingModels.Private;

        protected override bool CheckAccessCore( ObjectAccessLevel objectAccessLevel ) => true;

        /// <summary>
        /// Reset leaves the token without a controller, so its later Dispose returns at once and
        /// ReleaseCore is never reached through it.
        /// </summary>
        protected override void AcquireAccessCore( ObjectAccessLevel objectAccessLevel, ref ConcurrentAccessToken concurrentAccessToken )
            => concurrentAccessToken.Reset();

        protected override void ResumeCore( ref ConcurrentAccessToken token )
        {
        }

        protected override void SuspendCore( ref ConcurrentAccessToken token )
        {
        }

        protected override void ReleaseCore( ref ConcurrentAccessToken token )
        {
        }

        /// <summary>
        /// The awaiter's result is the null token, which holds no access.
        /// </summary>
        protected override ConcurrentAccessAwaiter AcquireAccessAsyncCore( ObjectAccessLevel objectAccessLevel ) => new ConcurrentAccessAwaiter( ConcurrentAccessToken.Null );

        protected override ConcurrentAccessAwaiter ResumeAsyncCore( ConcurrentAccessToken token ) => new ConcurrentAccessAwaiter( token );

        protected override ConcurrentAccessAwaiter SuspendAsyncCore( ConcurrentAccessToken token ) => new ConcurrentAccessAwaiter( token );

        protected override ConcurrentAccessAwaiter ReleaseAsyncCore( ConcurrentAccessToken token ) => new ConcurrentAccessAwaiter( token );
    }
}
