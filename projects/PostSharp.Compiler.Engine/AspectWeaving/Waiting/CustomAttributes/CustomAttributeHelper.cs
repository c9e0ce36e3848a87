using System;
using System.Reflection;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Builds, in the weaver, the runtime object of a custom attribute or annotation (the aspect, advice, pointcut or
    /// dependency attribute): its constructor is called with the runtime values of the constructor arguments, then its
    /// fields and properties are set from the named arguments (written from 100's callers). An exception of the
    /// attribute's own code comes out as a <see cref="CustomAttributeConstructorException"/>.
    /// </summary>
    public static class CustomAttributeHelper
    {
        public static T ConstructRuntimeObject<T>( this IAnnotationValue value ) => (T) ConstructRuntimeObject( value );

        public static object ConstructRuntimeObject( this IAnnotationValue value )
        {
            ConstructorInfo constructor = (ConstructorInfo) value.Constructor.GetSystemMethod( null, null, BindingOptions.Default );
            return Construct( value, constructor.DeclaringType, constructor, SerializedValueBindingOptions.None );
        }

        /// <summary>
        /// Builds the object as an instance of <paramref name="type"/> (a type of the weaver's own runtime library that
        /// stands for the type of the attribute), with the constructor of <paramref name="type"/> that takes the values.
        /// </summary>
        public static object ConstructRuntimeObject( IAnnotationValue value, Type type, SerializedValueBindingOptions bindingOptions )
            => Construct( value, type, null, bindingOptions );

        private static object Construct( IAnnotationValue value, Type type, ConstructorInfo constructor, SerializedValueBindingOptions bindingOptions )
        {
            object[] arguments = new object[value.ConstructorArguments.Count];
            for ( int i = 0; i < arguments.Length; i++ )
            {
                arguments[i] = value.ConstructorArguments[i].Value.GetRuntimeValue( bindingOptions );
            }

            object instance;
            try
            {
                instance = constructor != null
                    ? constructor.Invoke( arguments )
                    : Activator.CreateInstance( type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, arguments, null );
            }
            catch ( TargetInvocationException exception )
            {
                throw new CustomAttributeConstructorException(
                    string.Format( "The constructor of {0} threw an exception: {1}", type, exception.InnerException?.Message ), exception.InnerException );
            }

            foreach ( MemberValuePair namedArgument in value.NamedArguments )
            {
                object memberValue = namedArgument.Value.GetRuntimeValue( bindingOptions );
                try
                {
                    if ( namedArgument.MemberKind == MemberKind.Field )
                    {
                        GetField( type, namedArgument.MemberName ).SetValue( instance, memberValue );
                    }
                    else
                    {
                        GetProperty( type, namedArgument.MemberName ).SetValue( instance, memberValue, null );
                    }
                }
                catch ( TargetInvocationException exception )
                {
                    throw new CustomAttributeConstructorException(
                        string.Format( "Setting {0}.{1} threw an exception: {2}", type, namedArgument.MemberName, exception.InnerException?.Message ),
                        exception.InnerException );
                }
            }

            return instance;
        }

        private static FieldInfo GetField( Type type, string name )
        {
            for ( Type cursor = type; cursor != null; cursor = cursor.BaseType )
            {
                FieldInfo field = cursor.GetField( name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly );
                if ( field != null )
                    return field;
            }

            throw new MissingFieldException( type.FullName, name );
        }

        private static PropertyInfo GetProperty( Type type, string name )
        {
            for ( Type cursor = type; cursor != null; cursor = cursor.BaseType )
            {
                PropertyInfo property = cursor.GetProperty( name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly );
                if ( property != null )
                    return property;
            }

            throw new MissingMemberException( type.FullName, name );
        }
    }
}
