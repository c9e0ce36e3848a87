/*
 * Maps the framework List and Dictionary generic definitions to serializers that write the
 * contents as arrays and refill a new, empty collection on reading. Creating the collection and
 * filling it are separate steps, so items that refer back to their collection are read after it
 * already exists.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Serialization
{
    /// <summary>
    /// Serializers of the framework collections that serializable objects commonly hold.
    /// </summary>
    internal static class BuiltInSerializers
    {
        /// <summary>
        /// Takes an open generic definition, such as List&lt;&gt;, and returns the matching open
        /// serializer type. Any other type gives null.
        /// </summary>
        public static Type GetSerializerType( Type typeDefinition )
        {
            if ( typeDefinition == typeof(List<>) )
                return typeof(ListSerializer<>);

            if ( typeDefinition == typeof(Dictionary<,>) )
                return typeof(DictionarySerializer<,>);

            return null;
        }

        private sealed class ListSerializer<T> : ReferenceTypeSerializer
        {
            /// <summary>
            /// The list starts empty; DeserializeFields adds its items later.
            /// </summary>
            public override object CreateInstance( Type type, IArgumentsReader constructorArguments ) => new List<T>();

            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                initializationArguments.SetValue( "items", ( (List<T>) obj ).ToArray() );
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                ( (List<T>) obj ).AddRange( initializationArguments.GetValue<T[]>( "items" ) ?? Array.Empty<T>() );
            }
        }

        private sealed class DictionarySerializer<TKey, TValue> : ReferenceTypeSerializer
        {
            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                // A dictionary that was written with the default comparer has no "comparer" entry.
                // GetValue then gives null, and the constructor uses the default comparer. The
                // comparer is read before the dictionary exists, so it cannot itself refer back to
                // that dictionary.
                return new Dictionary<TKey, TValue>( constructorArguments.GetValue<IEqualityComparer<TKey>>( "comparer" ) );
            }

            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                Dictionary<TKey, TValue> dictionary = (Dictionary<TKey, TValue>) obj;

                // The default comparer is not written: it is the one the new dictionary gets.
                if ( !ReferenceEquals( dictionary.Comparer, EqualityComparer<TKey>.Default ) )
                    constructorArguments.SetValue( "comparer", dictionary.Comparer );

                TKey[] keys = new TKey[dictionary.Count];
                TValue[] values = new TValue[dictionary.Count];
                // Keys and Values enumerate in the same order, so keys[i] and values[i] always
                // form one pair.
                dictionary.Keys.CopyTo( keys, 0 );
                dictionary.Values.CopyTo( values, 0 );
                initializationArguments.SetValue( "keys", keys );
                initializationArguments.SetValue( "values", values );
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                Dictionary<TKey, TValue> dictionary = (Dictionary<TKey, TValue>) obj;
                TKey[] keys = initializationArguments.GetValue<TKey[]>( "keys" ) ?? Array.Empty<TKey>();
                TValue[] values = initializationArguments.GetValue<TValue[]>( "values" ) ?? Array.Empty<TValue>();

                // Add throws if a key is already present.
                for ( int i = 0; i < keys.Length; i++ )
                {
                    dictionary.Add( keys[i], values[i] );
                }
            }
        }
    }
}
