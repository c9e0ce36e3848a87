/*
 * Lists two operation claims; DownloadPackage, valued zero, is the default.
 */
namespace NuGet.Protocol.Plugins
{
    public enum OperationClaim
    {
        DownloadPackage,
        Authentication
    }
}
