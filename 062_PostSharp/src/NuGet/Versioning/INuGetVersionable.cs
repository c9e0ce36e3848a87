/*
 * Lets any type expose a NuGetVersion through one read-only property.
 */
namespace NuGet.Versioning
{
    public interface INuGetVersionable
    {
        NuGetVersion Version { get; }
    }
}
