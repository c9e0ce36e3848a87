/*
 * Relays cancellation of one externally supplied token to a process-wide token: RegisterToken
 * links them once, and Token hands out the shared source's token.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace PostSharp.Settings
{
    /// <summary>
    /// Exposes a <see cref="CancellationToken"/> that is cancelled when the registered token is cancelled.
    /// </summary>
    public static class ApplicationClosingCancellation
    {
        private static readonly CancellationTokenSource source = new CancellationTokenSource();
        private static bool registered;

        public static CancellationToken Token
        {
            get { return source.Token; }
        }

        public static void RegisterToken(CancellationToken token)
        {
            if (registered)
            {
                throw new System.InvalidOperationException("Only one token can be registered.");
            }

            registered = true;
            // If the given token is already cancelled, Register runs source.Cancel at once.
            token.Register(source.Cancel);
        }
    }
}
