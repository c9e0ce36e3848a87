using System;

namespace PostSharp.Sdk.CodeModel
{
#pragma warning disable 1591

    [Flags]
    internal enum WriteTypeReferenceOptions
    {
        None = 0,

        /// <summary>
        /// Write a prefix "class", "valuetype", etc., if required.
        /// </summary>
        WriteTypeKind = 1,

        /// <summary>
        /// Write the reference in "serialized" notation, i.e. without a prefix indicating whether
        /// it's a class, an interface or a value type, or brackets for arrays.
        /// </summary>
        SerializedTypeReference = 2,

        /// <summary>
        /// Generic parameters are written by position rather than by name.
        /// </summary>
        UseGenericOrdinal = 4,
    }
}
