/*
 * Lists connection states with explicit values; FailedToHandshake is zero and so the default
 * value.
 */
namespace NuGet.Protocol.Plugins
{
    public enum ConnectionState
    {
        FailedToHandshake = 0,
        Closing = 1,
        Closed = 2,
        ReadyToConnect = 3,
        Connecting = 4,
        Handshaking = 5,
        Connected = 6
    }
}
