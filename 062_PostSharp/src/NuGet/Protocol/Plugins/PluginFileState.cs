/*
 * Describes the result of a plugin file check; Valid is first and so the default.
 */
namespace NuGet.Protocol.Plugins
{
    public enum PluginFileState
    {
        Valid,
        NotFound,
        InvalidFilePath,
        InvalidEmbeddedSignature
    }
}
