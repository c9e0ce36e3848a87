using System;

namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    /// <summary>
    /// Field <c>Flags</c> of the exception handling clauses.
    /// </summary>
    internal enum CorExceptionFlag : short
    {
        /// <summary>
        /// A typed catch clause. Filter, Finally and Fault are mutually exclusive clause kinds, not
        /// combinable bits.
        /// </summary>
        Default = 0x0000,
        Filter = 0x0001,
        Finally = 0x0002,
        Fault = 0x0004,
        Duplicated = 0x0008,
    }
}
