/*
 * Decodes a native marshalling descriptor from a metadata blob into a MarshalType subclass,
 * choosing the subclass from the leading UnmanagedType byte. Each subclass writes itself back with
 * SerializeTo, renders text through AppendDescription, and compares through IsEquivalentTo and
 * GetCanonicalHashCode. ReadMarshalType advances the caller's BufferReader by ref, so afterwards
 * the reader sits just past the descriptor. Most optional trailing fields are read only while
 * bytes remain, and keep their defaults otherwise.
 */
#pragma warning disable 1591

using System;
using System.Runtime.InteropServices;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents a type of marshalling.
    /// </summary>
    public abstract class MarshalType 
    {
        internal abstract void AppendDescription(DescriptionWriter stringBuilder);
        internal abstract void SerializeTo( BufferWriter bufferWriter );
        internal abstract bool IsEquivalentTo( MarshalType other );

        /// <summary>
        /// The internal constructor means only code in this assembly can derive new marshal kinds.
        /// </summary>
        internal MarshalType()
        {
        }

        /// <summary>
        /// Expects the reader positioned at the first byte of a descriptor; on return the reader
        /// has consumed exactly the fields this method read.
        /// </summary>
        internal static MarshalType ReadMarshalType(ref BufferReader reader)
        {
            UnmanagedType type = (UnmanagedType) reader.ReadByte();
            switch (type)
            {
                case UnmanagedType.LPArray:
                    UnmanagedType elementType = (UnmanagedType) reader.ReadByte();

                    // Defaults used when the blob ends early: -1 marks an absent iid or size
                    // parameter index, and 1 is the neutral size multiplier.
                    int sizeMultiplier = 1;
                    int additionalSize = 0;
                    int iidParameter = -1;
                    int arraySizeParameterIndex = -1;

                    // The iid parameter is present only for IUnknown, IDispatch or Interface
                    // element types, and only if bytes remain.
                    if ( reader.Offset < reader.Size && IsInterfaceType(elementType) )
                        iidParameter = (int) MetadataReaderHelpers.ReadCompressedUInt32(ref reader);

                    if ( reader.Offset < reader.Size )
                    {
                        arraySizeParameterIndex = (int) MetadataReaderHelpers.ReadCompressedUInt32(ref reader);

                        if ( reader.Offset < reader.Size )
                        {
                            additionalSize = (int) MetadataReaderHelpers.ReadCompressedUInt32(ref reader);

                            if ( reader.Offset < reader.Size )
                            {    
                                // Only the low bit of this value is checked: for example 0 or 2
                                // set the multiplier to 0, while 1 or 3 leave it at 1.
                                int n = (int) MetadataReaderHelpers.ReadCompressedUInt32(ref reader);
                                if ( (n & 0x1) == 0 )
                                    sizeMultiplier = 0;
                            }
                        }
                    }

                    return new Sdk.CodeModel.MarshalTypes.ArrayMarshalType(elementType, arraySizeParameterIndex, additionalSize, sizeMultiplier, iidParameter);

                case UnmanagedType.SafeArray:
                    // If the blob has no element VarEnum byte, VT_EMPTY is used.
                    if ( reader.Offset < reader.Size )
                        return new Sdk.CodeModel.MarshalTypes.SafeArrayMarshalType((VarEnum) reader.ReadByte());
                    else
                        return new Sdk.CodeModel.MarshalTypes.SafeArrayMarshalType( VarEnum.VT_EMPTY);

                case UnmanagedType.ByValTStr:
                    // Unlike most other fields here, the fixed string size is read without
                    // checking for remaining bytes.
                    int size = (int) MetadataReaderHelpers.ReadCompressedUInt32(ref reader);
                    return new PostSharp.Sdk.CodeModel.MarshalTypes.FixedStringMarshalType(size);

                case UnmanagedType.ByValArray:

                    int fixedArraySize = (int) MetadataReaderHelpers.ReadCompressedUInt32(ref reader);

                    // A missing element byte falls back to 80, the same value as
                    // ArrayMarshalType.UnknownElementType.
                    UnmanagedType fixedArrayElementType = (UnmanagedType) (reader.Offset < reader.Size ? reader.ReadByte() : 80);

                    int fixedArrayIidParameter = -1;

                    if ( reader.Offset < reader.Size && IsInterfaceType(fixedArrayElementType) )
                        fixedArrayIidParameter = (int) MetadataReaderHelpers.ReadCompressedUInt32(ref reader);

                    return new PostSharp.Sdk.CodeModel.MarshalTypes.FixedArrayMarshalType(fixedArrayElementType, fixedArraySize, fixedArrayIidParameter);

                case UnmanagedType.CustomMarshaler:

                    string s = MetadataReaderHelpers.ReadCompressedString(ref reader);
                    // An empty or null string gives Guid.Empty; any other text must parse as a
                    // GUID, or the Guid constructor throws a FormatException.
                    Guid classGuid = string.IsNullOrEmpty(s) ? Guid.Empty : new Guid(s);
                    
                    string nativeTypeAssemblyName = MetadataReaderHelpers.ReadCompressedString(ref reader);
                    string cookie = MetadataReaderHelpers.ReadCompressedString(ref reader);

                    string managedType = MetadataReaderHelpers.ReadCompressedString(ref reader);

                    return new PostSharp.Sdk.CodeModel.MarshalTypes.CustomMarshallerMarshalType( classGuid, nativeTypeAssemblyName, cookie, managedType );

                // Any other unmanaged type is treated as intrinsic, with an optional iid parameter
                // for interface types.
                default:
                    int iid = -1;

                    if ( reader.Offset < reader.Size && IsInterfaceType(type) )
                        iid = (int) MetadataReaderHelpers.ReadCompressedUInt32(ref reader);

                    return new PostSharp.Sdk.CodeModel.MarshalTypes.IntrinsicMarshalType(type, iid);
            }
        }

        /// <summary>
        /// True for the three COM interface kinds, which are the only types whose descriptors may
        /// carry an iid parameter index.
        /// </summary>
        internal static bool IsInterfaceType(UnmanagedType type)
        {
            switch (type)
            {
                case UnmanagedType.IUnknown:
                case UnmanagedType.IDispatch:
                case UnmanagedType.Interface:
                    return true;
                default:
                    return false;
            }
        }

        public abstract int GetCanonicalHashCode();

    }
}
