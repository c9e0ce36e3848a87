/*
 * Flag set for loading an assembly, combined bitwise.
 */
using System;

namespace PostSharp.Sdk.Binary
{
    [Flags]
    public enum LoadAssemblyOptions
    {
        None = 0,
        LazyLoading = 0x01,
        MetadataOnly = 0x02
    }
}
