/*
 * Signing flags; SignMask isolates Sign and DelaySign, and Force is separate.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    [Flags]
    internal enum StrongNameOptions
    {
        None = 0,
        Sign = 1,
        DelaySign = 2,
        SignMask = 3,
        Force = 4
    }
}
