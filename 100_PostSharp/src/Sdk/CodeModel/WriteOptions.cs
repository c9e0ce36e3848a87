using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// FieldValue is zero, so HasFlag(FieldValue) is always true; compare the values directly
    /// instead.
    /// </summary>
    [Flags]
    internal enum WriteSerializedValueMode
    {
        FieldValue = 0,
        AttributeParameterValue = 1,
        ArrayElementValue = 2,
    }

    /// <summary>
    /// Single-bit options that can be combined; None is zero.
    /// </summary>
    [Flags]
    internal enum WriteTypeReferenceOptions : int
    {
        None = 0,

        WriteTypeKind = 1,

        /// <summary>
        /// Instruct the .psproj file writer to write the type in a 'serialized' form 
        /// (namespace and type name only, no assemblies) in names which can be safely
        /// localized.
        /// </summary>
        SerializedTypeReference = 2,

        UseGenericOrdinal = 4

    }

    [Flags]
    internal enum WriteMethodReferenceOptions
    {
        None = 0,

        Override = 1
    }
}
