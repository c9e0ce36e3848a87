/*
 * Flags enum that defines only None, which is zero.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    [Flags]
    public enum SerializedValueBindingOptions
    {
        None = 0
    }
}
