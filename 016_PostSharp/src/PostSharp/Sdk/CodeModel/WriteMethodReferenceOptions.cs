/*
 * Flags for IMethodInternal.WriteILReference; Override is the only non-zero option.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
#pragma warning disable 1591

    [Flags]
    internal enum WriteMethodReferenceOptions
    {
        None = 0,

        Override = 0x1
    }
}
