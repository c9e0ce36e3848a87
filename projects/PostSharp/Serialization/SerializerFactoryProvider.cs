using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using PostSharp.Reflection;

namespace PostSharp.Serialization
{
    /// <summary>
    /// Finds the serializer of a type at run time: the <see cref="SerializerAttribute"/> of the type, an
    /// <see cref="ImportSerializerAttribute"/> of a loaded assembly, the built-in serializers of collections and
    /// reflection objects, and, for a <see cref="PSerializableAttribute"/> type whose serializer the weaver did not
    /// generate, one that reads and writes its fields through reflection.
    /// </summary>
    internal sealed class SerializerFactoryProvider : ISerializerFactoryProvider
    {
        public static readonly SerializerFactoryProvider Instance = new SerializerFactoryProvider();

        private readonly ConcurrentDictionary<Type, Type> importedSerializers = new ConcurrentDictionary<Type, Type>();
        private readonly HashSet<Assembly> scannedAssemblies = new HashSet<Assembly>();

        public ISerializerFactoryProvider NextProvider => null;

        public Type GetSurrogateType( Type objectType ) => null;

        public ISerializerFactory GetSerializerFactory( Type objectType )
        {
            Type serializerType = this.FindSerializerType( objectType );

            if ( serializerType != null )
                return new ActivatorFactory( serializerType );

            if ( objectType.IsDefined( typeof(PSerializableAttribute), false ) )
                return new ActivatorFactory( typeof(FieldSerializer) );

            return null;
        }

        private Type FindSerializerType( Type objectType )
        {
            Type definition = objectType.IsGenericType ? objectType.GetGenericTypeDefinition() : objectType;
            SerializerAttribute attribute = (SerializerAttribute) Attribute.GetCustomAttribute( definition, typeof(SerializerAttribute), false );
            Type serializerType = attribute?.SerializerType;

            if ( serializerType == null )
            {
                this.ScanLoadedAssemblies();
                this.importedSerializers.TryGetValue( definition, out serializerType );
            }

            if ( serializerType == null )
                serializerType = BuiltInSerializers.GetSerializerType( definition );

            if ( serializerType != null && serializerType.IsGenericTypeDefinition )
                serializerType = serializerType.MakeGenericType( objectType.GetGenericArguments() );

            return serializerType;
        }

        private void ScanLoadedAssemblies()
        {
            lock ( this.scannedAssemblies )
            {
                foreach ( Assembly assembly in AppDomain.CurrentDomain.GetAssemblies() )
                {
                    if ( !this.scannedAssemblies.Add( assembly ) )
                        continue;

                    foreach ( ImportSerializerAttribute import in assembly.GetCustomAttributes( typeof(ImportSerializerAttribute), false ) )
                    {
                        this.importedSerializers.TryAdd( import.ObjectType, import.SerializerType );
                    }
                }
            }
        }

        /// <summary>
        /// Remembers the serializers imported by a type (they apply to the types of its fields).
        /// </summary>
        public void ImportSerializers( Type type )
        {
            foreach ( ImportSerializerAttribute import in type.GetCustomAttributes( typeof(ImportSerializerAttribute), false ) )
            {
                this.importedSerializers.TryAdd( import.ObjectType, import.SerializerType );
            }
        }

        private sealed class ActivatorFactory : ISerializerFactory
        {
            private readonly Type serializerType;

            public ActivatorFactory( Type serializerType )
            {
                this.serializerType = serializerType;
            }

            public ISerializer CreateSerializer( Type objectType )
            {
                return (ISerializer) Activator.CreateInstance( this.serializerType, true );
            }
        }
    }

    /// <summary>
    /// Serializer of a <see cref="PSerializableAttribute"/> type that reads and writes its fields through reflection,
    /// each under the name of its declaring type, like the serializer the weaver generates.
    /// </summary>
    internal sealed class FieldSerializer : ISerializer
    {
        public bool IsTwoPhase => true;

        public object CreateInstance( Type type, IArgumentsReader constructorArguments )
        {
            if ( type.IsValueType )
            {
                object value = Activator.CreateInstance( type );
                SetFields( ref value, type, constructorArguments );
                return value;
            }

            return FormatterServices.GetUninitializedObject( type );
        }

        public void DeserializeFields( ref object obj, IArgumentsReader initializationArguments )
        {
            if ( !obj.GetType().IsValueType )
                SetFields( ref obj, obj.GetType(), initializationArguments );
        }

        public void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
        {
            // A struct is read back whole, so its fields go with the constructor arguments.
            IArgumentsWriter writer = obj.GetType().IsValueType ? constructorArguments : initializationArguments;

            foreach ( FieldInfo field in GetSerializedFields( obj.GetType() ) )
            {
                writer.SetValue( field.Name, field.GetValue( obj ), GetScope( field.DeclaringType ) );
            }
        }

        public object Convert( object value, Type targetType ) => value;

        private static void SetFields( ref object obj, Type type, IArgumentsReader reader )
        {
            foreach ( FieldInfo field in GetSerializedFields( type ) )
            {
                if ( reader.TryGetValue( field.Name, out object value, GetScope( field.DeclaringType ) ) )
                    field.SetValue( obj, ConvertTo( value, field.FieldType ) );
            }
        }

        private static object ConvertTo( object value, Type type )
        {
            if ( value == null || type.IsInstanceOfType( value ) )
                return value;

            Type underlying = Nullable.GetUnderlyingType( type ) ?? type;

            return underlying.IsEnum ? Enum.ToObject( underlying, value ) : System.Convert.ChangeType( value, underlying );
        }

        private static IEnumerable<FieldInfo> GetSerializedFields( Type type )
        {
            // The fields of the type and of its base types that are serializable the same way; above the first other
            // base type, fields are not serialized.
            for ( Type t = type; t != null && t.IsDefined( typeof(PSerializableAttribute), false ); t = t.BaseType )
            {
                foreach ( FieldInfo field in t.GetFields( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly ) )
                {
                    if ( !field.IsDefined( typeof(PNonSerializedAttribute), false ) && !typeof(Delegate).IsAssignableFrom( field.FieldType ) )
                        yield return field;
                }
            }
        }

        private static string GetScope( Type declaringType )
        {
            Type definition = declaringType.IsGenericType ? declaringType.GetGenericTypeDefinition() : declaringType;
            return definition.FullName?.Replace( '+', '.' );
        }
    }
}
