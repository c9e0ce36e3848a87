using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// A type named in an aspect configuration: either the type itself or its assembly-qualified name (for types
    /// that cannot be loaded at build time).
    /// </summary>
    [Serializable]
    public sealed class TypeIdentity
    {
        private TypeIdentity( Type type, string typeName )
        {
            this.Type = type;
            this.TypeName = typeName;
        }

        public static TypeIdentity FromType( Type type )
        {
            return type == null ? null : new TypeIdentity( type, type.AssemblyQualifiedName );
        }

        public static TypeIdentity FromName( string typeName )
        {
            return typeName == null ? null : new TypeIdentity( null, typeName );
        }

        /// <summary>
        /// Gets the type, or <c>null</c> when it is given only by name.
        /// </summary>
        public Type Type { get; private set; }

        public string TypeName { get; private set; }

        public override string ToString()
        {
            return this.TypeName;
        }
    }
}
