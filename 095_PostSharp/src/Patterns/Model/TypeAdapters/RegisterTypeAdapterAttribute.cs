using System;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    /// <summary>
    /// Custom attribute that can be applied to an assembly in order to register a type adapter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1019:DefineAccessorsForAttributeArguments")]
    public sealed class RegisterTypeAdapterAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new <see cref="RegisterTypeAdapterAttribute"/>.
        /// </summary>
        /// <param name="targetTypeName">Full name of the type for which the adapter is provided.</param>
        /// <param name="typeAdapterFactoryType">Type of the type adapter factory.</param>
        public RegisterTypeAdapterAttribute( string targetTypeName, Type typeAdapterFactoryType )
        {
            if ( string.IsNullOrEmpty( targetTypeName ) )
            {
                throw new ArgumentNullException( "targetTypeName" );
            }

            if ( typeAdapterFactoryType == null )
            {
                throw new ArgumentNullException( "typeAdapterFactoryType" );
            }

            this.TargetTypeName = targetTypeName;
            this.TypeAdapterFactoryType = typeAdapterFactoryType;
        }

        /// <summary>
        /// Initializes a new <see cref="RegisterTypeAdapterAttribute"/>.
        /// </summary>
        /// <param name="targetType">The type for which the adapter is provided.</param>
        /// <param name="typeAdapterFactoryType">Type of the type adapter factory.</param>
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

            this.TargetTypeName = targetType.FullName;
            this.TypeAdapterFactoryType = typeAdapterFactoryType;
        }

        /// <summary>
        /// Gets the name of the target type (type for which the adapter is provided).
        /// </summary>
        public string TargetTypeName
        {
            get; private set;
        }

        /// <summary>
        /// Gets the type of the type adapter factory.
        /// </summary>
        public Type TypeAdapterFactoryType
        {
            get; private set;
        }
    }
}
