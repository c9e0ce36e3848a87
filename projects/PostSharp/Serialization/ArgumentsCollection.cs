/*
 * Holds the named values that a serializer writes for one object and that the formatter later
 * reads back, keyed by a name plus an optional scope. Entries keep the order in which they were
 * first set, and the formatter writes them in that order. Reading converts the stored value to the
 * type the caller asks for.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Serialization
{
    /// <summary>
    /// The named values of one object, written by its serializer or read back from the stream.
    /// </summary>
    internal sealed class ArgumentsCollection : IArgumentsWriter, IArgumentsReader
    {
        private readonly List<Entry> entries = new List<Entry>();

        internal readonly struct Entry
        {
            public Entry( string name, string scope, object value )
            {
                this.Name = name;
                this.Scope = scope;
                this.Value = value;
            }

            public string Name { get; }

            public string Scope { get; }

            public object Value { get; }
        }

        public IReadOnlyList<Entry> Entries => this.entries;

        public void SetValue( string name, object value, string scope = null )
        {
            if ( name == null )
                throw new ArgumentNullException( nameof(name) );

            // Setting a value again under the same name and scope replaces that entry in place, so
            // its position and the count do not change. A null scope is its own key, distinct from
            // every non-null scope.
            for ( int i = 0; i < this.entries.Count; i++ )
            {
                if ( this.entries[i].Name == name && this.entries[i].Scope == scope )
                {
                    this.entries[i] = new Entry( name, scope, value );
                    return;
                }
            }

            this.entries.Add( new Entry( name, scope, value ) );
        }

        public T GetValue<T>( string name, string scope = null )
        {
            // A missing entry gives default(T), the same result as a stored null.
            return this.TryGetValue( name, out T value, scope ) ? value : default;
        }

        public bool TryGetValue<T>( string name, out T value, string scope = null )
        {
            foreach ( Entry entry in this.entries )
            {
                if ( entry.Name == name && entry.Scope == scope )
                {
                    value = ConvertValue<T>( entry.Value );
                    return true;
                }
            }

            value = default;
            return false;
        }

        private static T ConvertValue<T>( object value )
        {
            if ( value == null )
                return default;

            if ( value is T typed )
                return typed;

            // A nullable target converts to its underlying type. For int?, a stored long 5 goes
            // through ChangeType to the int 5, and the cast returns it as an int?.
            Type targetType = Nullable.GetUnderlyingType( typeof(T) ) ?? typeof(T);

            if ( targetType.IsEnum )
                return (T) Enum.ToObject( targetType, value );

            if ( value is IConvertible && typeof(IConvertible).IsAssignableFrom( targetType ) )
                return (T) System.Convert.ChangeType( value, targetType, System.Globalization.CultureInfo.InvariantCulture );

            throw new PortableSerializationException( $"Cannot convert a value of type {value.GetType()} to {typeof(T)}." );
        }
    }
}
