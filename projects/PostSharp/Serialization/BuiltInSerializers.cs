using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace PostSharp.Serialization
{
    /// <summary>
    /// The serializer provider of the <see cref="PortableFormatter"/> for the types that do not stand in the weaver:
    /// the type's <see cref="SerializerAttribute"/>, the <see cref="ImportSerializerAttribute"/>s seen so far, then
    /// the serializers of arrays, <see cref="List{T}"/> and <see cref="Dictionary{TKey,TValue}"/>.
    /// </summary>
    internal sealed class DefaultSerializerFactoryProvider : ISerializerFactoryProvider
    {
        private readonly Dictionary<Type, Type> importedSerializers = new Dictionary<Type, Type>();
        private readonly HashSet<object> scannedProviders = new HashSet<object>();

        public ISerializerFactoryProvider NextProvider
        {
            get { return null; }
        }

        public Type GetSurrogateType( Type objectType )
        {
            return null;
        }

        /// <summary>
        /// Takes the <see cref="ImportSerializerAttribute"/>s of a type and of its assembly into account.
        /// </summary>
        public void ScanImports( Type type )
        {
            this.ScanImports( (ICustomAttributeProvider) type );
            this.ScanImports( type.Assembly );
        }

        private void ScanImports( ICustomAttributeProvider provider )
        {
            if ( !this.scannedProviders.Add( provider ) )
                return;

            foreach ( ImportSerializerAttribute import in provider.GetCustomAttributes( typeof(ImportSerializerAttribute), false ) )
            {
                if ( !this.importedSerializers.ContainsKey( import.ObjectType ) )
                    this.importedSerializers.Add( import.ObjectType, import.SerializerType );
            }
        }

        public ISerializerFactory GetSerializerFactory( Type objectType )
        {
            Type definition = objectType.IsGenericType ? objectType.GetGenericTypeDefinition() : objectType;

            SerializerAttribute serializerAttribute = (SerializerAttribute) Attribute.GetCustomAttribute( definition, typeof(SerializerAttribute), false );
            if ( serializerAttribute != null )
                return serializerAttribute.SerializerType == null ? null : new TypeSerializerFactory( serializerAttribute.SerializerType );

            Type importedSerializer;
            if ( this.importedSerializers.TryGetValue( definition, out importedSerializer ) )
                return new TypeSerializerFactory( importedSerializer );

            if ( objectType.IsArray )
            {
                if ( objectType.GetArrayRank() != 1 )
                    return null;

                return new TypeSerializerFactory( typeof(ArraySerializer<>).MakeGenericType( objectType.GetElementType() ) );
            }

            if ( definition == typeof(List<>) )
                return new TypeSerializerFactory( typeof(ListSerializer<>) );

            if ( definition == typeof(Dictionary<,>) )
                return new TypeSerializerFactory( typeof(DictionarySerializer<,>) );

            return null;
        }

        /// <summary>
        /// Creates instances of a serializer type, closing it with the generic arguments of the serialized type when
        /// it is an open generic type.
        /// </summary>
        private sealed class TypeSerializerFactory : ISerializerFactory
        {
            private readonly Type serializerType;

            public TypeSerializerFactory( Type serializerType )
            {
                this.serializerType = serializerType;
            }

            public ISerializer CreateSerializer( Type objectType )
            {
                Type type = this.serializerType;
                if ( type.IsGenericTypeDefinition )
                    type = type.MakeGenericType( objectType.GetGenericArguments() );

                return (ISerializer) Activator.CreateInstance( type, true );
            }
        }
    }

    internal sealed class ArraySerializer<T> : ReferenceTypeSerializer
    {
        public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
        {
            return new T[constructorArguments.GetValue<int>( "length" )];
        }

        public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
        {
            T[] array = (T[]) obj;
            constructorArguments.SetValue( "length", array.Length );
            for ( int i = 0; i < array.Length; i++ )
                initializationArguments.SetValue( i.ToString( CultureInfo.InvariantCulture ), array[i] );
        }

        public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
        {
            T[] array = (T[]) obj;
            for ( int i = 0; i < array.Length; i++ )
                array[i] = initializationArguments.GetValue<T>( i.ToString( CultureInfo.InvariantCulture ) );
        }
    }

    internal sealed class ListSerializer<T> : ReferenceTypeSerializer
    {
        public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
        {
            return new List<T>( constructorArguments.GetValue<int>( "count" ) );
        }

        public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
        {
            List<T> list = (List<T>) obj;
            constructorArguments.SetValue( "count", list.Count );
            initializationArguments.SetValue( "items", list.ToArray() );
        }

        public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
        {
            ( (List<T>) obj ).AddRange( initializationArguments.GetValue<T[]>( "items" ) );
        }
    }

    internal sealed class DictionarySerializer<TKey, TValue> : ReferenceTypeSerializer
    {
        public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
        {
            return new Dictionary<TKey, TValue>( constructorArguments.GetValue<IEqualityComparer<TKey>>( "comparer" ) );
        }

        public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
        {
            Dictionary<TKey, TValue> dictionary = (Dictionary<TKey, TValue>) obj;
            if ( !ReferenceEquals( dictionary.Comparer, EqualityComparer<TKey>.Default ) )
                constructorArguments.SetValue( "comparer", dictionary.Comparer );

            initializationArguments.SetValue( "keys", dictionary.Keys.ToArray() );
            initializationArguments.SetValue( "values", dictionary.Values.ToArray() );
        }

        public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
        {
            Dictionary<TKey, TValue> dictionary = (Dictionary<TKey, TValue>) obj;
            TKey[] keys = initializationArguments.GetValue<TKey[]>( "keys" );
            TValue[] values = initializationArguments.GetValue<TValue[]>( "values" );
            for ( int i = 0; i < keys.Length; i++ )
                dictionary.Add( keys[i], values[i] );
        }
    }
}
