/*
 * Internal message states with explicit values, starting with Sending at zero.
 */
namespace NuGet.Protocol.Plugins
{
    internal enum MessageState
    {
        Sending = 0,
        Sent = 1,
        Received = 2,
        Cancelled = 3
    }
}
