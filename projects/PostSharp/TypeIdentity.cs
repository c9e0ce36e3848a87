using System;

namespace PostSharp
{
    /// <summary>
    /// A type given either as a <see cref="System.Type"/> or by its assembly-qualified name (when it cannot be loaded
    /// where the configuration is written).
    /// </summary>
    [Serializable]
    public sealed class TypeIdentity
    {
        private TypeIdentity( Type type, string typeName )
        {
            this.Type = type;
            this.TypeName = typeName;
        }

        /// <summary>
        /// Gets the identity of <paramref name="type"/>, or <c>null</c> for <c>null</c>.
        /// </summary>
        public static TypeIdentity FromType( Type type ) => type == null ? null : new TypeIdentity( type, type.AssemblyQualifiedName );

        /// <summary>
        /// Gets the identity of the type named <paramref name="typeName"/>, or <c>null</c> for <c>null</c>.
        /// </summary>
        public static TypeIdentity FromName( string typeName ) => typeName == null ? null : new TypeIdentity( null, typeName );

        /// <summary>
        /// Gets the type, or <c>null</c> when only its name is known.
        /// </summary>
        public Type Type { get; }

        public string TypeName { get; }

        public override string ToString() => this.TypeName;
    }
}
