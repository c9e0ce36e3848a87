/*
 * Flags accepted by ITypeSignatureInternal.IsAssignableTo; None (0) selects no option.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    [Flags]
    internal enum IsAssignableToOptions
    {
        None = 0,
        DisallowUnconditionalObjectAssignability = 1,
    }
}
