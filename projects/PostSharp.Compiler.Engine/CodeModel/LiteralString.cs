using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A string literal of IL (operand of <c>ldstr</c>), stored in the user-string heap.
    /// </summary>
    public readonly struct LiteralString : IEquatable<LiteralString>
    {
        public LiteralString( string value )
        {
            this.Value = value;
        }

        public string Value { get; }

        /// <summary>The characters of the literal (UTF-16), or <c>null</c>.</summary>
        public string Chars => this.Value;

        public int Length => this.Value?.Length ?? 0;

        public bool IsNull => this.Value == null;

        public static implicit operator LiteralString( string value ) => new LiteralString( value );

        public static explicit operator string( LiteralString value ) => value.Value;

        public bool Equals( LiteralString other ) => string.Equals( this.Value, other.Value, StringComparison.Ordinal );

        public override bool Equals( object obj ) => obj is LiteralString other && this.Equals( other );

        public override int GetHashCode() => this.Value == null ? 0 : StringComparer.Ordinal.GetHashCode( this.Value );

        public override string ToString() => this.Value;
    }
}
