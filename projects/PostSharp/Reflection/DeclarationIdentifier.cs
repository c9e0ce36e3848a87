using System;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Serialization;

namespace PostSharp.Reflection
{
    /// <summary>
    /// Identifier of a type or member that the weaver writes into woven code: the identifier of the assembly (high
    /// 32 bits), the row of the declaring type (next 16 bits) and the ordinal of the member in its type (low 16 bits).
    /// </summary>
    [Serializable]
    [Serializer( typeof(Serializer) )]
    public readonly struct DeclarationIdentifier : IEquatable<DeclarationIdentifier>
    {
        private readonly long value;

        public DeclarationIdentifier( long value )
        {
            this.value = value;
        }

        public DeclarationIdentifier( int assemblyId, int typeIndex, int memberIndex )
        {
            this.value = ( (long) assemblyId << 32 ) | ( (long) ( typeIndex & 0xFFFF ) << 16 ) | (long) ( memberIndex & 0xFFFF );
        }

        public long Value => this.value;

        public int AssemblyId => (int) ( this.value >> 32 );

        public int TypeIndex => (int) ( ( this.value >> 16 ) & 0xFFFF );

        /// <summary>
        /// Gets the ordinal of the member in its declaring type.
        /// </summary>
        public int MemberIndex => (int) ( this.value & 0xFFFF );

        public bool IsNull => this.value == 0;

        /// <summary>
        /// Gets the identifier of a member of the assembly being built (only inside the weaver).
        /// </summary>
        public static DeclarationIdentifier GetDeclarationIdentifier( MemberInfo member )
        {
            return ReflectionHelper.GetService().GetDeclarationIdentifier( member );
        }

        public bool Equals( DeclarationIdentifier other ) => this.value == other.value;

        public override bool Equals( object obj ) => obj is DeclarationIdentifier other && this.Equals( other );

        public override int GetHashCode() => this.value.GetHashCode();

        public static bool operator ==( DeclarationIdentifier left, DeclarationIdentifier right ) => left.value == right.value;

        public static bool operator !=( DeclarationIdentifier left, DeclarationIdentifier right ) => left.value != right.value;

        public override string ToString() => "0x" + this.value.ToString( "x16" );

        /// <summary>
        /// Serializer of the identifier for the <see cref="PortableFormatter"/> (its value).
        /// </summary>
        public sealed class Serializer : ValueTypeSerializer<DeclarationIdentifier>
        {
            public override void SerializeObject( DeclarationIdentifier value, IArgumentsWriter constructorArguments )
                => constructorArguments.SetValue( "value", value.value );

            public override DeclarationIdentifier DeserializeObject( IArgumentsReader constructorArguments )
                => new DeclarationIdentifier( constructorArguments.GetValue<long>( "value" ) );
        }
    }
}
