/*
 * Declares a one-member sort order enum and two latest-version filter kinds.
 */
namespace NuGet.Protocol.Core.Types
{
    public enum SearchOrderBy
    {
        Id
    }

    public enum SearchFilterType
    {
        IsLatestVersion,
        IsAbsoluteLatestVersion
    }
}
