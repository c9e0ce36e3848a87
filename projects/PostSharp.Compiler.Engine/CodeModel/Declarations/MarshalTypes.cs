/*
 * Models how a field or parameter is marshalled to native code, with one sealed MarshalType
 * subclass per layout of the marshal blob. Each class renders itself in two forms.
 * WriteILReference emits the IL assembler text of a marshal clause through an ILWriter. Write
 * emits the binary blob through a BufferWriter, led by a MarshalTypeTag byte or, for an intrinsic
 * type, by the UnmanagedType byte itself. Equals and GetCanonicalHashCode compare instances by
 * value, and FixedArrayMarshalType reuses the intrinsic keyword writer for its element type.
 */
using System;
using System.Runtime.InteropServices;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Sdk.CodeModel.MarshalTypes
{
    /// <summary>
    /// The lead byte of a marshal blob (ECMA-335 II.23.4) for the marshal types that have a layout of their own.
    /// </summary>
    internal enum MarshalTypeTag : byte
    {
        /// <summary>
        /// Each value is the first byte that the matching class's Write emits; IntrinsicMarshalType
        /// has no tag and writes its UnmanagedType as that first byte instead.
        /// </summary>
        FixedString = 0x17,
        SafeArray = 0x1D,
        FixedArray = 0x1E,
        Array = 0x2A,
        CustomMarshaler = 0x2C
    }

    /// <summary>
    /// A native type given by its <see cref="UnmanagedType"/> alone (with the parameter that passes the IID of a COM
    /// interface, where the type takes one).
    /// </summary>
    public sealed class IntrinsicMarshalType : MarshalType
    {
        /// <summary>
        /// An iidParameterIndex of -1 means no IID parameter, and both writers then leave the
        /// iidparam part out.
        /// </summary>
        public IntrinsicMarshalType( UnmanagedType unmanagedType, int iidParameterIndex = -1 )
        {
            this.UnmanagedType = unmanagedType;
            this.IidParameterIndex = iidParameterIndex;
        }

        public UnmanagedType UnmanagedType { get; }

        public int IidParameterIndex { get; }

        /// <summary>
        /// Delegates to the static overload so that FixedArrayMarshalType can render its element
        /// type exactly the same way.
        /// </summary>
        internal override void WriteILReference( ILWriter writer ) => WriteILReference( this.UnmanagedType, this.IidParameterIndex, writer );

        /// <summary>
        /// Writes the keyword of a native type as the <c>marshal</c> clause takes it.
        /// </summary>
        internal static void WriteILReference( UnmanagedType unmanagedType, int iidParameterIndex, ILWriter writer )
        {
            // A type with no keyword in GetKeyword falls back to its numeric value, so any
            // UnmanagedType can be printed: a value of 7 writes int32, while a value absent from
            // the switch, such as 99, writes 99.
            string keyword = GetKeyword( unmanagedType );
            if ( keyword != null )
            {
                writer.WriteKeyword( keyword );
            }
            else
            {
                writer.WriteInteger( (long) unmanagedType, IntegerFormat.Decimal );
            }

            // The suffix needs both an index other than -1 and a type that AcceptsIidParam admits;
            // otherwise the index is not written. With index 2 the suffix reads (iidparam=2).
            if ( iidParameterIndex != -1 && AcceptsIidParam( unmanagedType ) )
            {
                writer.WriteSymbol( '(' );
                writer.WriteKeyword( "iidparam" );
                writer.WriteSymbol( '=' );
                writer.WriteInteger( iidParameterIndex, IntegerFormat.Decimal );
                writer.WriteSymbol( ')' );
            }
        }

        private static string GetKeyword( UnmanagedType unmanagedType )
        {
            // Maps raw integer values to IL keywords; any value not listed returns null, which the
            // caller turns into a decimal number.
            switch ( (int) unmanagedType )
            {
                case 2: return "bool";
                case 3: return "int8";
                case 4: return "unsigned int8";
                case 5: return "int16";
                case 6: return "unsigned int16";
                case 7: return "int32";
                case 8: return "unsigned int32";
                case 9: return "int64";
                case 10: return "unsigned int64";
                case 11: return "float32";
                case 12: return "float64";
                case 15: return "currency";
                case 19: return "bstr";
                case 20: return "lpstr";
                case 21: return "lpwstr";
                case 22: return "lptstr";
                case 25: return "iunknown";
                case 26: return "idispatch";
                case 27: return "struct";
                case 28: return "interface";
                case 31: return "int";
                case 32: return "unsigned int";
                case 34: return "byvalstr";
                case 35: return "ansi bstr";
                case 36: return "tbstr";
                case 37: return "variant bool";
                case 38: return "method";
                case 40: return "as any";
                case 43: return "lpstruct";
                case 45: return "error";
                case 46: return "iinspectable";
                case 47: return "hstring";
                case 48: return "lputf8str";
                default: return null;
            }
        }

        internal override void Write( BufferWriter writer )
        {
            // The type goes out as a single byte, then the IID index as an ECMA-335 compressed
            // unsigned integer under the same condition as the IL form, so text and blob carry the
            // same information.
            writer.WriteByte( (byte) this.UnmanagedType );
            if ( this.IidParameterIndex != -1 && AcceptsIidParam( this.UnmanagedType ) )
            {
                writer.WriteCompressedUInt32( this.IidParameterIndex );
            }
        }

        /// <summary>
        /// Value equality over both properties; GetCanonicalHashCode combines the same two values,
        /// so equal instances hash alike.
        /// </summary>
        internal override bool Equals( MarshalType other )
            => other is IntrinsicMarshalType intrinsic && intrinsic.UnmanagedType == this.UnmanagedType && intrinsic.IidParameterIndex == this.IidParameterIndex;

        public override int GetCanonicalHashCode() => HashCodeHelper.CombineHashCodes( (int) this.UnmanagedType, this.IidParameterIndex );
    }

    /// <summary>
    /// A COM safe array of a variant type.
    /// </summary>
    public sealed class SafeArrayMarshalType : MarshalType
    {
        public SafeArrayMarshalType( VarEnum elementType )
        {
            this.ElementType = elementType;
        }

        public VarEnum ElementType { get; }

        /// <summary>
        /// VT_EMPTY is treated as no element type: only the bare keyword is written, and Write
        /// likewise emits just the tag byte.
        /// </summary>
        internal override void WriteILReference( ILWriter writer )
        {
            writer.WriteKeyword( "safearray" );
            if ( this.ElementType != VarEnum.VT_EMPTY )
            {
                writer.WriteKeyword( GetVariantKeyword( this.ElementType ) );
            }
        }

        /// <summary>
        /// Variant types without an IL keyword are written as their decimal number in the invariant
        /// culture, so the output does not depend on the current culture.
        /// </summary>
        private static string GetVariantKeyword( VarEnum variantType )
        {
            switch ( variantType )
            {
                case VarEnum.VT_I1: return "int8";
                case VarEnum.VT_UI1: return "unsigned int8";
                case VarEnum.VT_I2: return "int16";
                case VarEnum.VT_UI2: return "unsigned int16";
                case VarEnum.VT_I4: return "int32";
                case VarEnum.VT_UI4: return "unsigned int32";
                case VarEnum.VT_I8: return "int64";
                case VarEnum.VT_UI8: return "unsigned int64";
                case VarEnum.VT_R4: return "float32";
                case VarEnum.VT_R8: return "float64";
                case VarEnum.VT_INT: return "int";
                case VarEnum.VT_UINT: return "unsigned int";
                case VarEnum.VT_BOOL: return "bool";
                case VarEnum.VT_BSTR: return "bstr";
                case VarEnum.VT_CY: return "currency";
                case VarEnum.VT_DATE: return "date";
                case VarEnum.VT_DECIMAL: return "decimal";
                case VarEnum.VT_VARIANT: return "variant";
                case VarEnum.VT_UNKNOWN: return "iunknown";
                case VarEnum.VT_DISPATCH: return "idispatch";
                case VarEnum.VT_ERROR: return "error";
                case VarEnum.VT_RECORD: return "record";
                default: return ((int) variantType).ToString( System.Globalization.CultureInfo.InvariantCulture );
            }
        }

        internal override void Write( BufferWriter writer )
        {
            writer.WriteByte( (byte) MarshalTypeTag.SafeArray );
            if ( this.ElementType != VarEnum.VT_EMPTY )
            {
                // The element is stored as one byte, so the blob of a safe array is always one or
                // two bytes long.
                writer.WriteByte( (byte) this.ElementType );
            }
        }

        internal override bool Equals( MarshalType other ) => other is SafeArrayMarshalType safeArray && safeArray.ElementType == this.ElementType;

        /// <summary>
        /// Mixing in the tag keeps kinds with equal payloads from sharing the same hash inputs.
        /// </summary>
        public override int GetCanonicalHashCode() => HashCodeHelper.CombineHashCodes( (int) MarshalTypeTag.SafeArray, (int) this.ElementType );
    }

    /// <summary>
    /// A string of a fixed length held inline in a structure (<see cref="UnmanagedType.ByValTStr"/>).
    /// </summary>
    public sealed class FixedStringMarshalType : MarshalType
    {
        public FixedStringMarshalType( int size )
        {
            this.Size = size;
        }

        public int Size { get; }

        /// <summary>
        /// A Size of 32 renders as fixed sysstring [32]; Write gives the tag 0x17 followed by 32 as
        /// a compressed integer, which fits in the single byte 0x20.
        /// </summary>
        internal override void WriteILReference( ILWriter writer )
        {
            writer.WriteKeyword( "fixed sysstring" );
            writer.WriteSymbol( '[' );
            writer.WriteInteger( this.Size, IntegerFormat.Decimal );
            writer.WriteSymbol( ']' );
        }

        internal override void Write( BufferWriter writer )
        {
            writer.WriteByte( (byte) MarshalTypeTag.FixedString );
            writer.WriteCompressedUInt32( this.Size );
        }

        internal override bool Equals( MarshalType other ) => other is FixedStringMarshalType fixedString && fixedString.Size == this.Size;

        public override int GetCanonicalHashCode() => HashCodeHelper.CombineHashCodes( (int) MarshalTypeTag.FixedString, this.Size );
    }

    /// <summary>
    /// An array of a fixed length held inline in a structure (<see cref="UnmanagedType.ByValArray"/>).
    /// </summary>
    public sealed class FixedArrayMarshalType : MarshalType
    {
        public FixedArrayMarshalType( UnmanagedType elementType, int size, int iidParameterIndex = -1 )
        {
            this.ElementType = elementType;
            this.Size = size;
            this.IidParameterIndex = iidParameterIndex;
        }

        public UnmanagedType ElementType { get; }

        public int Size { get; }

        public int IidParameterIndex { get; }

        internal override void WriteILReference( ILWriter writer )
        {
            // The length comes first, then the element keyword through the intrinsic writer, so
            // the IID suffix follows the same AcceptsIidParam rule; an element equal to
            // ArrayMarshalType.UnknownElementType is left out of the text.
            writer.WriteKeyword( "fixed array" );
            writer.WriteSymbol( '[' );
            writer.WriteInteger( this.Size, IntegerFormat.Decimal );
            writer.WriteSymbol( ']' );
            if ( this.ElementType != ArrayMarshalType.UnknownElementType )
            {
                IntrinsicMarshalType.WriteILReference( this.ElementType, this.IidParameterIndex, writer );
            }
        }

        internal override void Write( BufferWriter writer )
        {
            writer.WriteByte( (byte) MarshalTypeTag.FixedArray );
            writer.WriteCompressedUInt32( this.Size );
            // The element byte is also written when only an IID index is set, since the blob
            // places the index after the element byte. Size 4 with an unknown element and no index
            // gives just the tag and the compressed byte 0x04.
            if ( this.ElementType != ArrayMarshalType.UnknownElementType || this.IidParameterIndex != -1 )
            {
                writer.WriteByte( (byte) this.ElementType );
            }

            if ( this.IidParameterIndex != -1 && AcceptsIidParam( this.ElementType ) )
            {
                writer.WriteCompressedUInt32( this.IidParameterIndex );
            }
        }

        internal override bool Equals( MarshalType other )
            => other is FixedArrayMarshalType fixedArray && fixedArray.ElementType == this.ElementType && fixedArray.Size == this.Size &&
               fixedArray.IidParameterIndex == this.IidParameterIndex;

        /// <summary>
        /// Combines tag, element type and size; IidParameterIndex, which Equals also compares, is
        /// not included, so instances differing only in that index share a hash code.
        /// </summary>
        public override int GetCanonicalHashCode()
        {
            int hashCode = (int) MarshalTypeTag.FixedArray;
            HashCodeHelper.CombineHashCodes( ref hashCode, (int) this.ElementType );
            HashCodeHelper.CombineHashCodes( ref hashCode, this.Size );
            return hashCode;
        }
    }

    /// <summary>
    /// A value marshalled by a custom marshaler (<see cref="UnmanagedType.CustomMarshaler"/>).
    /// </summary>
    public sealed class CustomMarshallerMarshalType : MarshalType
    {
        /// <summary>
        /// The unmanagedType argument is stored as NativeTypeName; null strings are kept as given,
        /// and both writers substitute an empty string for them.
        /// </summary>
        public CustomMarshallerMarshalType( Guid guid, string unmanagedType, string marshalerTypeName, string cookie )
        {
            this.Guid = guid;
            this.NativeTypeName = unmanagedType;
            this.MarshalerTypeName = marshalerTypeName;
            this.Cookie = cookie;
        }

        public Guid Guid { get; }

        public string NativeTypeName { get; }

        public string MarshalerTypeName { get; }

        public string Cookie { get; }

        /// <summary>
        /// An empty Guid yields an empty string; any other Guid renders in the B format, hyphenated
        /// hex digits inside braces.
        /// </summary>
        private string GuidString => this.Guid == Guid.Empty ? "" : this.Guid.ToString( "B" );

        internal override void WriteILReference( ILWriter writer )
        {
            // The clause is custom followed by four quoted strings in parentheses, in the order
            // GUID, native type name, marshaler type name, cookie.
            writer.WriteKeyword( "custom" );
            writer.WriteSymbol( '(' );
            writer.WriteQuotedString( this.GuidString );
            writer.WriteSymbol( ',' );
            writer.WriteQuotedString( this.NativeTypeName ?? "" );
            writer.WriteSymbol( ',' );
            writer.WriteQuotedString( this.MarshalerTypeName ?? "" );
            writer.WriteSymbol( ',' );
            writer.WriteQuotedString( this.Cookie ?? "" );
            writer.WriteSymbol( ')' );
        }

        internal override void Write( BufferWriter writer )
        {
            // After the tag come the same four strings in the same order as the IL form, each with
            // the length prefix that WritePrefixedString adds.
            writer.WriteByte( (byte) MarshalTypeTag.CustomMarshaler );
            writer.WritePrefixedString( this.GuidString );
            writer.WritePrefixedString( this.NativeTypeName ?? "" );
            writer.WritePrefixedString( this.MarshalerTypeName ?? "" );
            writer.WritePrefixedString( this.Cookie ?? "" );
        }

        /// <summary>
        /// Strings are compared with the ordinal == operator on the stored values, before any
        /// null-to-empty substitution, so a null and an empty string are unequal here.
        /// </summary>
        internal override bool Equals( MarshalType other )
            => other is CustomMarshallerMarshalType custom && custom.Guid == this.Guid && custom.NativeTypeName == this.NativeTypeName &&
               custom.MarshalerTypeName == this.MarshalerTypeName && custom.Cookie == this.Cookie;

        public override int GetCanonicalHashCode()
        {
            // Folds in the tag, the GUID, and the marshaler type name and cookie with ordinal
            // hashing, null taken as empty; NativeTypeName is not included, and equal instances
            // still get equal hash codes.
            int hashCode = (int) MarshalTypeTag.CustomMarshaler;
            HashCodeHelper.CombineHashCodes( ref hashCode, this.Guid.GetHashCode() );
            HashCodeHelper.CombineHashCodes( ref hashCode, StringComparer.Ordinal.GetHashCode( this.MarshalerTypeName ?? "" ) );
            HashCodeHelper.CombineHashCodes( ref hashCode, StringComparer.Ordinal.GetHashCode( this.Cookie ?? "" ) );
            return hashCode;
        }
    }
}
