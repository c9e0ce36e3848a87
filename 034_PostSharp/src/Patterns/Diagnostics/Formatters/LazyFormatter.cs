using PostSharp.Patterns.Formatters;
using System;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// A formatter for <see cref="Lazy{T}"/>.
    /// </summary>
    /// <typeparam name="TKind">Serialization kind (<see cref="FormattingRole"/>).</typeparam>
    /// <typeparam name="T">Type of objects contained in the collection.</typeparam>
    public class LazyFormatter<TKind, T> : Formatter<Lazy<T>>
        where TKind : FormattingRole, new()
    {
        /// <inheritdoc />
        public override void Write( UnsafeStringBuilder stringBuilder, Lazy<T> value )
        {
            if ( value == null )
            {
                stringBuilder.Append( 'n', 'u', 'l', 'l' );
            }
            else if ( !value.IsValueCreated )
            {
                stringBuilder.Append( "not created" );
            }
            else
            {
                FormatterRepository<TKind>.Get<T>().Write( stringBuilder, value.Value );
            }
        }
    }
}
