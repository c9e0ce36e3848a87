/*
 * Lists the element-type codes written at the start of each part of a binary signature. They are
 * stored as bytes so a writer can cast a member straight to a byte, as the custom-modifier writer
 * does.
 */
namespace PostSharp.Sdk.Binary.Metadata
{
    /// <summary>
    /// Element types of binary signatures (ECMA-335 II.23.1.16).
    /// </summary>
    internal enum CorElementType : byte
    {
        End = 0x00,
        Void = 0x01,
        Boolean = 0x02,
        Char = 0x03,
        SByte = 0x04,
        Byte = 0x05,
        Int16 = 0x06,
        UInt16 = 0x07,
        Int32 = 0x08,
        UInt32 = 0x09,
        Int64 = 0x0a,
        UInt64 = 0x0b,
        Single = 0x0c,
        Double = 0x0d,
        String = 0x0e,
        Pointer = 0x0f,
        ByRef = 0x10,
        ValueTypeWithToken = 0x11,
        /// <summary>
        /// TValue and Class are aliases that share the values of ValueTypeWithToken and
        /// ClassWithToken. They cannot both be case labels in one switch, and ToString may return
        /// either name.
        /// </summary>
        TValue = ValueTypeWithToken,
        ClassWithToken = 0x12,
        Class = ClassWithToken,
        GenericTypeParameter = 0x13,
        Array = 0x14,
        GenericInstance = 0x15,
        TypedByRef = 0x16,
        IntPtr = 0x18,
        UIntPtr = 0x19,
        MethodPointer = 0x1b,
        Object = 0x1c,
        SzArray = 0x1d,
        GenericMethodParameter = 0x1e,
        CustomModifierRequired = 0x1f,
        CustomModifierOptional = 0x20,
        Internal = 0x21,
        Modifier = 0x40,
        Sentinel = 0x41,
        Pinned = 0x45,
        // Custom attribute blobs (II.23.3).
        SystemType = 0x50,
        Boxed = 0x51,
        Field = 0x53,
        Property = 0x54,
        Enum = 0x55
    }
}
