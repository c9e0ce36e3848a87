/*
 * Exposes one process-wide cancellation token that is cancelled when the single externally
 * registered token is cancelled; a second registration throws InvalidOperationException.
 */
#nullable enable
using System;
using System.Threading;

namespace PostSharp.Settings; 

public static class ApplicationClosingCancellation {
    static readonly CancellationTokenSource source = new();
    static bool registered;

    public static CancellationToken Token => source.Token;

    public static void RegisterToken(CancellationToken token) {
        if (registered) {
            throw new InvalidOperationException( "Only one token can be registered." );
        }
        registered = true;
        token.Register(source.Cancel);
    }
}
