/*
 * Loaded is 0, so a default-initialized field starts in that state.
 */
namespace PostSharp.Sdk.CodeModel.Collections
{
#pragma warning disable 1591

    internal enum LazyLoadingState
    {
        Loaded,
        Loading,
        Dirty,
    }
}
