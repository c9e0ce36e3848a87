using System;
using System.Globalization;
using System.Runtime.InteropServices;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel.MarshalTypes
{
    /// <summary>
    /// Leading bytes of the marshalling descriptors (ECMA-335 II.23.4, NATIVE_TYPE) that have parameters.
    /// </summary>
    internal enum MarshalTypeTag : byte
    {
        FixedString = 0x17,
        SafeArray = 0x1D,
        FixedArray = 0x1E,
        Array = 0x2A,
        CustomMarshaler = 0x2C
    }

    /// <summary>
    /// A marshalling descriptor that is a native type alone (e.g. <c>lpwstr</c>), with the parameter that gives the
    /// interface identifier for the interface types.
    /// </summary>
    public sealed class IntrinsicMarshalType : MarshalType
    {
        public IntrinsicMarshalType( UnmanagedType unmanagedType, int iidParameter = -1 )
        {
            this.UnmanagedType = unmanagedType;
            this.IidParameter = iidParameter;
        }

        public UnmanagedType UnmanagedType { get; }

        public int IidParameter { get; }

        /// <summary>
        /// Writes a native type in IL assembler syntax.
        /// </summary>
        internal static void WriteILReference( UnmanagedType type, int iidParameter, ILWriter writer )
        {
            writer.WriteKeyword( GetILName( type ) );
            if ( iidParameter != -1 && AcceptsIidParam( type ) )
            {
                writer.WriteSymbol( '(' );
                writer.WriteKeyword( "iidparam" );
                writer.WriteSymbol( '=', SymbolSpacingKind.Required, SymbolSpacingKind.Required );
                writer.WriteInteger( iidParameter, IntegerFormat.Decimal );
                writer.WriteSymbol( ')' );
            }
        }

        private static string GetILName( UnmanagedType type )
        {
            switch ( (int) type )
            {
                case 0x02: return "bool";
                case 0x03: return "int8";
                case 0x04: return "unsigned int8";
                case 0x05: return "int16";
                case 0x06: return "unsigned int16";
                case 0x07: return "int32";
                case 0x08: return "unsigned int32";
                case 0x09: return "int64";
                case 0x0A: return "unsigned int64";
                case 0x0B: return "float32";
                case 0x0C: return "float64";
                case 0x0F: return "currency";
                case 0x13: return "bstr";
                case 0x14: return "lpstr";
                case 0x15: return "lpwstr";
                case 0x16: return "lptstr";
                case 0x19: return "iunknown";
                case 0x1A: return "idispatch";
                case 0x1B: return "struct";
                case 0x1C: return "interface";
                case 0x1F: return "int";
                case 0x20: return "unsigned int";
                case 0x22: return "byvalstr";
                case 0x23: return "ansi bstr";
                case 0x24: return "tbstr";
                case 0x25: return "variant bool";
                case 0x26: return "method";
                case 0x28: return "as any";
                case 0x2B: return "lpstruct";
                case 0x2D: return "error";
                default: return type.ToString().ToLowerInvariant();
            }
        }

        internal override void WriteILReference( ILWriter writer ) => WriteILReference( this.UnmanagedType, this.IidParameter, writer );

        internal override void Write( BufferWriter writer )
        {
            writer.WriteByte( (byte) this.UnmanagedType );
            if ( this.IidParameter != -1 && AcceptsIidParam( this.UnmanagedType ) )
            {
                writer.WriteCompressedUInt32( this.IidParameter );
            }
        }

        internal override bool Equals( MarshalType other )
            => other is IntrinsicMarshalType intrinsic && intrinsic.UnmanagedType == this.UnmanagedType && intrinsic.IidParameter == this.IidParameter;

        public override int GetCanonicalHashCode() => HashCodeHelper.CombineHashCodes( (int) this.UnmanagedType, this.IidParameter );
    }

    /// <summary>
    /// A marshalling descriptor of a safe array (<c>safearray</c>), with the variant type of its elements.
    /// </summary>
    public sealed class SafeArrayMarshalType : MarshalType
    {
        public SafeArrayMarshalType( VarEnum elementType )
        {
            this.ElementType = elementType;
        }

        public VarEnum ElementType { get; }

        internal override void WriteILReference( ILWriter writer )
        {
            writer.WriteKeyword( "safearray" );
            if ( this.ElementType != VarEnum.VT_EMPTY )
            {
                writer.WriteKeyword( GetVariantILName( this.ElementType ) );
            }
        }

        private static string GetVariantILName( VarEnum type )
        {
            switch ( type )
            {
                case VarEnum.VT_I1: return "int8";
                case VarEnum.VT_UI1: return "unsigned int8";
                case VarEnum.VT_I2: return "int16";
                case VarEnum.VT_UI2: return "unsigned int16";
                case VarEnum.VT_I4: return "int32";
                case VarEnum.VT_UI4: return "unsigned int32";
                case VarEnum.VT_I8: return "int64";
                case VarEnum.VT_UI8: return "unsigned int64";
                case VarEnum.VT_INT: return "int";
                case VarEnum.VT_UINT: return "unsigned int";
                case VarEnum.VT_R4: return "float32";
                case VarEnum.VT_R8: return "float64";
                case VarEnum.VT_BOOL: return "bool";
                case VarEnum.VT_BSTR: return "bstr";
                case VarEnum.VT_CY: return "currency";
                case VarEnum.VT_DATE: return "date";
                case VarEnum.VT_DECIMAL: return "decimal";
                case VarEnum.VT_DISPATCH: return "idispatch";
                case VarEnum.VT_UNKNOWN: return "iunknown";
                case VarEnum.VT_VARIANT: return "variant";
                case VarEnum.VT_ERROR: return "error";
                default: return type.ToString().Substring( 3 ).ToLowerInvariant();
            }
        }

        internal override void Write( BufferWriter writer )
        {
            writer.WriteByte( (byte) MarshalTypeTag.SafeArray );
            if ( this.ElementType != VarEnum.VT_EMPTY )
            {
                writer.WriteByte( (byte) this.ElementType );
            }
        }

        internal override bool Equals( MarshalType other ) => other is SafeArrayMarshalType safeArray && safeArray.ElementType == this.ElementType;

        public override int GetCanonicalHashCode() => HashCodeHelper.CombineHashCodes( (int) MarshalTypeTag.SafeArray, (int) this.ElementType );
    }

    /// <summary>
    /// A marshalling descriptor of a string held inline in a structure (<c>fixed sysstring [n]</c>).
    /// </summary>
    public sealed class FixedStringMarshalType : MarshalType
    {
        public FixedStringMarshalType( int size )
        {
            this.Size = size;
        }

        public int Size { get; }

        internal override void WriteILReference( ILWriter writer )
        {
            writer.WriteKeyword( "fixed sysstring" );
            writer.WriteSymbol( '[', SymbolSpacingKind.Required, SymbolSpacingKind.None );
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
    /// A marshalling descriptor of an array held inline in a structure (<c>fixed array [n]</c>), with the native type
    /// of its elements when given.
    /// </summary>
    public sealed class FixedArrayMarshalType : MarshalType
    {
        public FixedArrayMarshalType( UnmanagedType elementType, int size, int iidParameter )
        {
            this.ElementType = elementType;
            this.Size = size;
            this.IidParameter = iidParameter;
        }

        public UnmanagedType ElementType { get; }

        public int Size { get; }

        public int IidParameter { get; }

        internal override void WriteILReference( ILWriter writer )
        {
            writer.WriteKeyword( "fixed array" );
            writer.WriteSymbol( '[', SymbolSpacingKind.Required, SymbolSpacingKind.None );
            writer.WriteInteger( this.Size, IntegerFormat.Decimal );
            writer.WriteSymbol( ']' );
            if ( this.ElementType != ArrayMarshalType.UnknownElementType )
            {
                IntrinsicMarshalType.WriteILReference( this.ElementType, this.IidParameter, writer );
            }
        }

        internal override void Write( BufferWriter writer )
        {
            writer.WriteByte( (byte) MarshalTypeTag.FixedArray );
            writer.WriteCompressedUInt32( this.Size );
            if ( this.ElementType != ArrayMarshalType.UnknownElementType )
            {
                writer.WriteByte( (byte) this.ElementType );
                if ( this.IidParameter != -1 && AcceptsIidParam( this.ElementType ) )
                {
                    writer.WriteCompressedUInt32( this.IidParameter );
                }
            }
        }

        internal override bool Equals( MarshalType other )
            => other is FixedArrayMarshalType fixedArray && fixedArray.ElementType == this.ElementType && fixedArray.Size == this.Size &&
               fixedArray.IidParameter == this.IidParameter;

        public override int GetCanonicalHashCode()
            => HashCodeHelper.CombineHashCodes( HashCodeHelper.CombineHashCodes( (int) MarshalTypeTag.FixedArray, this.Size ), (int) this.ElementType );
    }

    /// <summary>
    /// A marshalling descriptor that names a custom marshaler (<c>custom (...)</c>).
    /// </summary>
    public sealed class CustomMarshallerMarshalType : MarshalType
    {
        public CustomMarshallerMarshalType( Guid guid, string unmanagedType, string marshalerTypeName, string cookie )
        {
            this.Guid = guid;
            this.UnmanagedTypeName = unmanagedType;
            this.MarshalerTypeName = marshalerTypeName;
            this.Cookie = cookie;
        }

        public Guid Guid { get; }

        public string UnmanagedTypeName { get; }

        public string MarshalerTypeName { get; }

        public string Cookie { get; }

        private string GuidString => this.Guid == Guid.Empty ? "" : this.Guid.ToString( "B", CultureInfo.InvariantCulture ).ToUpperInvariant();

        internal override void WriteILReference( ILWriter writer )
        {
            writer.WriteKeyword( "custom" );
            writer.WriteSymbol( '(', SymbolSpacingKind.Required, SymbolSpacingKind.None );
            string[] parts = { this.GuidString, this.UnmanagedTypeName ?? "", this.MarshalerTypeName ?? "", this.Cookie ?? "" };
            for ( int i = 0; i < parts.Length; i++ )
            {
                if ( i > 0 )
                {
                    writer.WriteSymbol( ',', SymbolSpacingKind.None, SymbolSpacingKind.Required );
                }

                writer.WriteQuotedString( parts[i], WriteStringOptions.DoubleQuoted );
            }

            writer.WriteSymbol( ')' );
        }

        internal override void Write( BufferWriter writer )
        {
            writer.WriteByte( (byte) MarshalTypeTag.CustomMarshaler );
            writer.WritePrefixedString( this.GuidString );
            writer.WritePrefixedString( this.UnmanagedTypeName ?? "" );
            writer.WritePrefixedString( this.MarshalerTypeName ?? "" );
            writer.WritePrefixedString( this.Cookie ?? "" );
        }

        internal override bool Equals( MarshalType other )
            => other is CustomMarshallerMarshalType custom && custom.Guid == this.Guid && custom.UnmanagedTypeName == this.UnmanagedTypeName &&
               custom.MarshalerTypeName == this.MarshalerTypeName && custom.Cookie == this.Cookie;

        public override int GetCanonicalHashCode()
            => HashCodeHelper.CombineHashCodes( (int) MarshalTypeTag.CustomMarshaler, ( this.MarshalerTypeName ?? "" ).GetHashCode() );
    }
}

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Compares marshalling descriptors by value, so that the module writer stores each distinct descriptor once.
    /// </summary>
    public sealed class MarshalTypeComparer : System.Collections.Generic.IEqualityComparer<MarshalType>
    {
        private static readonly MarshalTypeComparer instance = new MarshalTypeComparer();

        private MarshalTypeComparer()
        {
        }

        public static MarshalTypeComparer GetInstance() => instance;

        public bool Equals( MarshalType x, MarshalType y ) => ReferenceEquals( x, y ) || ( x != null && y != null && x.Equals( y ) );

        public int GetHashCode( MarshalType obj ) => obj.GetCanonicalHashCode();
    }
}
