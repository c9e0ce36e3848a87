/*
 * Holds one static cancellation source: every caller reads the same token, and Cancel signals it
 * for all of them.
 */
using System.Threading;

namespace PostSharp.Sdk.Extensibility;

public static class BuildCancellationManager
{
    private static readonly CancellationTokenSource cancellationTokenSource = new();

    public static CancellationToken CancellationToken => cancellationTokenSource.Token;

    public static void Cancel()
    {
        cancellationTokenSource.Cancel();
    }
}
