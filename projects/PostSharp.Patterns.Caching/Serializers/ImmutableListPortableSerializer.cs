using System;
using System.Collections.Immutable;
using System.Linq;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Caching.Serializers
{
    /// <summary>
    /// Serializer of <see cref="ImmutableList{T}"/> for the portable formatter: the items go with the constructor
    /// arguments, since the list cannot change once made.
    /// </summary>
    public sealed class ImmutableListPortableSerializer<T> : ReferenceTypeSerializer
    {
        private const string itemsName = "items";

        /// <inheritdoc />
        public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            => ImmutableList.CreateRange( constructorArguments.GetValue<T[]>( itemsName ) ?? new T[0] );

        /// <inheritdoc />
        public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            => constructorArguments.SetValue( itemsName, ( (ImmutableList<T>) obj ).ToArray() );

        /// <inheritdoc />
        public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
        {
        }
    }
}
