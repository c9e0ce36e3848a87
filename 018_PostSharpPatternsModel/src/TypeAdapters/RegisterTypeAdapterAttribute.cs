using System;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    /// <summary>
    /// Custom attribute, to be applied at the assembly level, used to register a  <see cref="TypeAdapter"/>
    /// for a specific type or namespace.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly )]
    public sealed class RegisterTypeAdapterAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RegisterTypeAdapterAttribute"/> class.
        /// </summary>
        /// <param name="targetTypeName">Full name of the target type or namespace.</param>
        /// <param name="typeAdapterFactoryType">Type of the <see cref="TypeAdapterFactory"/> that applies to
        /// the type or namespace identified by <paramref name="targetTypeName"/>.</param>
        public RegisterTypeAdapterAttribute( string targetTypeName, Type typeAdapterFactoryType )
        {
            // An empty name is rejected as well, with the same exception as null.
            if ( string.IsNullOrEmpty( targetTypeName ) )
            {
                throw new ArgumentNullException( "targetTypeName" );
            }

            if ( typeAdapterFactoryType == null )
            {
                throw new ArgumentNullException( "typeAdapterFactoryType" );
            }

            // TargetTypeName may name a namespace; GetTypeAdapterFactoryForNamespace matches it
            // against the type's namespace and each enclosing namespace.
            this.TargetTypeName = targetTypeName;
            this.TypeAdapterFactoryType = typeAdapterFactoryType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RegisterTypeAdapterAttribute"/> class.
        /// </summary>
        /// <param name="targetType">Target type to which the <see cref="TypeAdapterFactory"/> applies.</param>
        /// <param name="typeAdapterFactoryType">Type of the <see cref="TypeAdapterFactory"/> that must be used for 
        /// the <paramref name="targetType"/>.</param>
        public RegisterTypeAdapterAttribute( Type targetType, Type typeAdapterFactoryType )
        {
            if ( targetType == null )
            {
                throw new ArgumentNullException( "targetType" );
            }

            if ( typeAdapterFactoryType == null )
            {
                throw new ArgumentNullException( "typeAdapterFactoryType" );
            }

            // FullName is stored so the registration is matched by name, without case sensitivity,
            // like the string overload.
            this.TargetTypeName = targetType.FullName;
            this.TypeAdapterFactoryType = typeAdapterFactoryType;
        }

        /// <summary>
        /// Gets the full name of the target type or namespace to which the 
        /// <see cref="TypeAdapterFactory"/> of type <see cref="TypeAdapterFactoryType"/> applies.
        /// </summary>
        public string TargetTypeName { get; private set; }

        /// <summary>
        /// Gets the type of the <see cref="TypeAdapterFactory"/> that applies
        /// to the type or namespace identified by <see cref="TargetTypeName"/>.
        /// </summary>
        public Type TypeAdapterFactoryType { get; private set; }
    }
}
