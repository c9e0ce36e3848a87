using System;
using System.Collections.Generic;
using System.Reflection;

namespace PostSharp.Reflection
{
    /// <summary>
    /// How to build an object (typically a custom attribute or an aspect): its type or constructor, the
    /// constructor arguments and the named (field or property) arguments.
    /// </summary>
    [Serializable]
    public sealed class ObjectConstruction
    {
        private readonly Dictionary<string, object> namedArguments = new Dictionary<string, object>( StringComparer.Ordinal );
        private readonly object[] constructorArguments;

        public ObjectConstruction( Type type, params object[] constructorArguments )
        {
            this.Type = type ?? throw new ArgumentNullException( nameof(type) );
            this.TypeName = type.AssemblyQualifiedName;
            this.constructorArguments = constructorArguments ?? Array.Empty<object>();
        }

        public ObjectConstruction( ConstructorInfo constructor, params object[] constructorArguments )
            : this( constructor?.DeclaringType, constructorArguments )
        {
            this.Constructor = constructor;
        }

        public ObjectConstruction( string typeName, params object[] constructorArguments )
        {
            this.TypeName = typeName ?? throw new ArgumentNullException( nameof(typeName) );
            this.constructorArguments = constructorArguments ?? Array.Empty<object>();
        }

        /// <summary>
        /// Gets the type of the object, or <c>null</c> when only its name is known.
        /// </summary>
        public Type Type { get; }

        public string TypeName { get; }

        /// <summary>
        /// Gets the constructor, or <c>null</c> when it is to be chosen by the types of the arguments.
        /// </summary>
        public ConstructorInfo Constructor { get; }

        /// <summary>
        /// Gets the arguments of the constructor.
        /// </summary>
        public IList<object> ConstructorArguments => this.constructorArguments;

        /// <summary>
        /// Gets the values of fields and properties to set after the object is built.
        /// </summary>
        public IDictionary<string, object> NamedArguments => this.namedArguments;

        public override string ToString() => "new " + this.TypeName + "(...)";
    }
}
