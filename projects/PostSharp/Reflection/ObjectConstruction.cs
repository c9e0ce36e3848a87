using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace PostSharp.Reflection
{
    /// <summary>
    /// The construction of an object (typically a custom attribute or an aspect): its type, the arguments of its
    /// constructor and the values of its named fields and properties.
    /// </summary>
    [Serializable]
    public sealed class ObjectConstruction
    {
        private readonly List<object> constructorArguments;
        private readonly Dictionary<string, object> namedArguments = new Dictionary<string, object>();

        public ObjectConstruction( Type type, params object[] constructorArguments )
        {
            if ( type == null )
                throw new ArgumentNullException( "type" );

            this.Type = type;
            this.TypeName = type.AssemblyQualifiedName;
            this.constructorArguments = new List<object>( constructorArguments ?? new object[0] );
        }

        public ObjectConstruction( ConstructorInfo constructor, params object[] constructorArguments )
            : this( constructor.DeclaringType, constructorArguments )
        {
            this.Constructor = constructor;
        }

        public ObjectConstruction( string typeName, params object[] constructorArguments )
        {
            if ( typeName == null )
                throw new ArgumentNullException( "typeName" );

            this.TypeName = typeName;
            this.constructorArguments = new List<object>( constructorArguments ?? new object[0] );
        }

        /// <summary>
        /// Gets the type to construct, or <c>null</c> when it is given only by its name.
        /// </summary>
        public Type Type { get; private set; }

        /// <summary>
        /// Gets the assembly-qualified name of the type to construct.
        /// </summary>
        public string TypeName { get; private set; }

        /// <summary>
        /// Gets the constructor, when it was given.
        /// </summary>
        public ConstructorInfo Constructor { get; private set; }

        public IList<object> ConstructorArguments
        {
            get { return this.constructorArguments; }
        }

        public IDictionary<string, object> NamedArguments
        {
            get { return this.namedArguments; }
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder( this.TypeName );
            builder.Append( '(' );
            for ( int i = 0; i < this.constructorArguments.Count; i++ )
            {
                if ( i > 0 )
                    builder.Append( ", " );
                builder.Append( this.constructorArguments[i] );
            }

            foreach ( KeyValuePair<string, object> pair in this.namedArguments )
            {
                if ( builder[builder.Length - 1] != '(' )
                    builder.Append( ", " );
                builder.Append( pair.Key ).Append( " = " ).Append( pair.Value );
            }

            return builder.Append( ')' ).ToString();
        }
    }
}
