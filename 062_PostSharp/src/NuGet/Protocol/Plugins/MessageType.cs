/*
 * Enumerates message kinds; Cancel, being first with value zero, is the default.
 */
namespace NuGet.Protocol.Plugins
{
    public enum MessageType
    {
        Cancel,
        Fault,
        Progress,
        Request,
        Response
    }
}
