/*
 * Tracks whether a lazily loaded collection is loaded, loading or dirty.
 */
namespace PostSharp.Sdk.CodeModel.Collections
{
    internal enum LazyLoadingState
    {
        Loaded,
        Loading,
        Dirty
    }
}
