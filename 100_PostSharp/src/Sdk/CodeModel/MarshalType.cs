/*
 * Decodes a field or parameter marshalling descriptor from a binary blob into one of several
 * MarshalType subclasses, and declares the members each subclass implements to write itself back
 * as a blob or as IL text and to compare itself with another descriptor. Read takes the first byte
 * as the native type and picks a subclass from it. It then consumes that subclass's trailing data.
 * Optional trailing fields are read only while bytes remain in the buffer; otherwise fixed
 * defaults are used.
 */
#region Using directives

using System;
using System.Runtime.InteropServices;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.MarshalTypes;
using PostSharp.Sdk.Collections;
using Type = System.Type;
using PostSharp.Common.Buffers;

#endregion

namespace PostSharp.Sdk.CodeModel
{
    public abstract class MarshalType
    {
        internal abstract void WriteILReference( ILWriter writer );


        internal abstract void Write( BufferWriter writer );

        internal abstract bool Equals( MarshalType other );
        public abstract int GetCanonicalHashCode();

        /// <summary>
        /// Being internal, the constructor lets only types in this assembly derive from
        /// MarshalType.
        /// </summary>
        internal MarshalType()
        {
        }


        /// <summary>
        /// The reader is passed by ref, so the caller's Offset advances past every byte consumed
        /// here.
        /// </summary>
        internal static MarshalType Read( ref BufferReader buffer )
        {
            UnmanagedType nativeType = (UnmanagedType)buffer.ReadByte();
            switch (nativeType)
            {
                case UnmanagedType.LPArray:
                    UnmanagedType elementNativeType = (UnmanagedType)buffer.ReadByte();
                    // Defaults used when the blob ends early: no element count, parameter flag
                    // set, and -1 for the two numbers.
                    int elementCount = 0;
                    int lengthParamNumber = 1;
                    int lengthAdditive = -1;
                    int iidParameterNumber = -1;
                    // The iid parameter exists only for interface element types and comes before
                    // the other optional numbers.
                    if ( buffer.Offset < buffer.Size && AcceptsIidParam( elementNativeType ) )
                    {
                        iidParameterNumber = (int)buffer.ReadCompressedUInt32();
                    }
                    if ( buffer.Offset < buffer.Size )
                    {
                        // Each later field is read only if the earlier one was present, so the
                        // fields are strictly positional.
                        lengthAdditive = (int)buffer.ReadCompressedUInt32();

                        if ( buffer.Offset < buffer.Size )
                        {
                            elementCount = (int)buffer.ReadCompressedUInt32();

                            if ( buffer.Offset < buffer.Size )
                            {
                                // Only bit 0 is tested: for example, flags 0 sets
                                // lengthParamNumber to 0 and flags 1 keeps 1; with no flags field
                                // at all it also stays 1.
                                int flags = (int)buffer.ReadCompressedUInt32();
                                if ( ( flags & 1 ) == 0 )
                                {
                                    lengthParamNumber = 0;
                                }
                            }
                        }
                    }
                    return new ArrayMarshalType( elementNativeType, lengthAdditive, elementCount, lengthParamNumber, iidParameterNumber );
                case UnmanagedType.SafeArray:
                    // A SafeArray blob may stop after the native type, in which case the element
                    // variant type is taken as VT_EMPTY.
                    if ( buffer.Offset < buffer.Size )
                    {
                        return new SafeArrayMarshalType( (VarEnum)buffer.ReadByte() );
                    }
                    else
                    {
                        return new SafeArrayMarshalType( VarEnum.VT_EMPTY );
                    }
                case UnmanagedType.ByValTStr:
                    int stringSize = (int)buffer.ReadCompressedUInt32();
                    return new FixedStringMarshalType( stringSize );
                case UnmanagedType.ByValArray:
                    int size = (int)buffer.ReadCompressedUInt32();
                    // When no element type is given, NATIVE_TYPE_MAX (0x50) is used.
                    UnmanagedType elementType = buffer.Offset >= buffer.Size
                        ? (UnmanagedType)0x50
                        : (UnmanagedType)buffer.ReadByte();

                    int iidParamNumber = -1;

                    if ( buffer.Offset < buffer.Size && AcceptsIidParam( elementType ) )
                    {
                        iidParamNumber = (int)buffer.ReadCompressedUInt32();
                    }

                    return new FixedArrayMarshalType( elementType, size, iidParamNumber );

                case UnmanagedType.CustomMarshaler:
                    string guidString = buffer.ReadPrefixedString();
                    // An empty or null GUID string gives Guid.Empty instead of passing the text to
                    // the Guid constructor.
                    Guid guid = string.IsNullOrEmpty( guidString ) ? Guid.Empty : new Guid( guidString );
                    string unmanagedType = buffer.ReadPrefixedString();
                    string marshalerTypeName = buffer.ReadPrefixedString();
                    string cookie = buffer.ReadPrefixedString();
                    return new CustomMarshallerMarshalType( guid, unmanagedType, marshalerTypeName, cookie );
                // Any native type not handled above becomes an intrinsic descriptor, with an iid
                // parameter only for interface types and only when bytes remain.
                default:
                    int iidParameterNumber2 = -1;
                    if ( buffer.Offset < buffer.Size && AcceptsIidParam( nativeType ) )
                    {
                        iidParameterNumber2 = (int)buffer.ReadCompressedUInt32();
                    }
                    return new IntrinsicMarshalType( nativeType, iidParameterNumber2 );
            }
        }

        /// <summary>
        /// True for exactly three native types: IUnknown, IDispatch and Interface.
        /// </summary>
        internal static bool AcceptsIidParam( UnmanagedType unmanagedType )
        {
            return unmanagedType == UnmanagedType.IUnknown ||
                   unmanagedType == UnmanagedType.IDispatch ||
                   unmanagedType == UnmanagedType.Interface;
        }
    }
}
