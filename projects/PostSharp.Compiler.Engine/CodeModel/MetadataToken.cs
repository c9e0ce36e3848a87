using System;
using System.Globalization;
using PostSharp.Sdk.Binary.Metadata;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A metadata token: the table in the high byte, the one-based row id in the low three bytes
    /// (zero for a null token).
    /// </summary>
    public struct MetadataToken : IEquatable<MetadataToken>, IComparable<MetadataToken>
    {
        private const uint rowMask = 0x00FFFFFF;

        public static readonly MetadataToken Null = default;

        public MetadataToken( uint value )
        {
            this.Value = value;
        }

        public MetadataToken( int value ) : this( (uint) value )
        {
        }

        public MetadataToken( TokenType tokenType, int index ) : this( (uint) tokenType | (uint) ( index + 1 ) )
        {
        }

        /// <summary>The raw token value.</summary>
        public uint Value { get; private set; }

        /// <summary>
        /// Moves the token to the next row of its table (the portable-PDB reader walks row lists this way).
        /// </summary>
        public void Increment() => this.Value++;

        /// <summary>
        /// Determines whether the token's row is at most the row of <paramref name="other"/> (same table).
        /// </summary>
        public bool IsSmallerOrEqualThan( MetadataToken other ) => this.Value <= other.Value;

        public TokenType TokenType => (TokenType) ( this.Value & ~rowMask );

        /// <summary>Zero-based row index in the table.</summary>
        public int Index => (int) ( this.Value & rowMask ) - 1;

        /// <summary>
        /// Gets the ordinal of the token's table (<see cref="MetadataTableOrdinal"/>).
        /// </summary>
        public int TableIndex => this.TokenType.ToOrdinalInt32();

        /// <summary>One-based row id, as stored in metadata columns.</summary>
        public int GetRowId() => (int) ( this.Value & rowMask );

        public bool IsNull => ( this.Value & rowMask ) == 0;

        public static MetadataToken CreateFromIndex( TokenType tokenType, int index ) => new MetadataToken( tokenType, index );

        public static MetadataToken CreateFromIndex( MetadataTableOrdinal ordinal, int index ) => new MetadataToken( TokenTypeHelper.ToTokenType( ordinal ), index );

        public static MetadataToken CreateFromValue( TokenType tokenType, uint rowId ) => rowId == 0 ? Null : new MetadataToken( (uint) tokenType | rowId );

        public static MetadataToken CreateFromValue( TokenType tokenType, int rowId ) => CreateFromValue( tokenType, (uint) rowId );

        public static MetadataToken CreateFromValue( MetadataTableOrdinal ordinal, uint rowId ) => CreateFromValue( TokenTypeHelper.ToTokenType( ordinal ), rowId );

        public static MetadataToken CreateFromValue( MetadataTableOrdinal ordinal, int rowId ) => CreateFromValue( ordinal, (uint) rowId );

        public bool Equals( MetadataToken other ) => this.Value == other.Value;

        public override bool Equals( object obj ) => obj is MetadataToken other && this.Equals( other );

        public override int GetHashCode() => (int) this.Value;

        public int CompareTo( MetadataToken other ) => this.Value.CompareTo( other.Value );

        public static bool operator ==( MetadataToken a, MetadataToken b ) => a.Value == b.Value;

        public static bool operator !=( MetadataToken a, MetadataToken b ) => a.Value != b.Value;

        public override string ToString() => this.IsNull ? "null" : string.Format( CultureInfo.InvariantCulture, "{0:x8}", this.Value );
    }
}
