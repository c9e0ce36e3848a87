/*
 * Enumerates three response outcomes; Success, as the first member, is the default value.
 */
namespace NuGet.Protocol.Plugins
{
    public enum MessageResponseCode
    {
        Success,
        Error,
        NotFound
    }
}
