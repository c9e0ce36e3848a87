/*
 * Writes a sequence as a bracketed list, formatting each element with the formatter registered for
 * T under the TKind role and showing at most five elements. Elements after the fifth are only
 * counted and reported as a trailing count. An exception raised while enumerating or formatting
 * ends the list with the exception's type name instead of propagating.
 */
using PostSharp.Patterns.Formatters;
using System;
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// A formatter for <see cref="IEnumerable{T}"/>.
    /// </summary>
    /// <typeparam name="TKind">Serialization kind (<see cref="FormattingRole"/>).</typeparam>
    /// <typeparam name="T">Type of objects contained in the collection.</typeparam>
    public class CollectionFormatter<TKind, T> : Formatter<IEnumerable<T>>
        where TKind : FormattingRole, new()
    {
        /// <inheritdoc />
        public override void Write( UnsafeStringBuilder stringBuilder, IEnumerable<T> value )
        {
            if ( value == null )
            {
                stringBuilder.Append( 'n', 'u', 'l', 'l' );
                return;
            }

            var formatter = FormatterRepository<TKind>.Get<T>();

            // notStarted means nothing has been written yet; first stays true until five elements
            // have been written.
            var notStarted = true;
            var first = true;
            var count = 1;

            try
            {
                foreach ( var o in value )
                {
                    if ( first )
                    {
                        if ( notStarted )
                        {
                            stringBuilder.Append( '[' );
                            stringBuilder.Append( ' ' );
                        }
                        else
                        {
                            stringBuilder.Append( ',' );
                            stringBuilder.Append( ' ' );
                        }

                        notStarted = false;

                        // An element that is the collection itself is written as self rather than
                        // being formatted inside itself.
                        if ( ReferenceEquals( o, value ) )
                        {
                            stringBuilder.Append( "self" );
                        }
                        else
                        {
                            formatter.Write( stringBuilder, o );
                        }

                        // After the fifth element, count is set to -1 so the increment below makes
                        // it 0. From then on count equals the number of skipped elements, so for
                        // seven elements it ends at 2.
                        if ( count == 5 )
                        {
                            first = false;
                            count = -1;
                        }
                    }

                    count++;
                }
            }
            catch ( Exception ex )
            {
                // The prefix is chosen as in the normal ending, and then the exception type closes
                // the list.
                if ( notStarted )
                {
                    stringBuilder.Append( '[' );
                    stringBuilder.Append( ' ' );
                }
                else if ( !first && count > 0 )
                {
                    stringBuilder.Append( ", ..., " );
                }
                else
                {
                    stringBuilder.Append( ',' );
                    stringBuilder.Append( ' ' );
                }

                stringBuilder.Append( ex.GetType().ToString() );
                stringBuilder.Append( ' ' );
                stringBuilder.Append( ']' );
                return;
            }

            // Seven elements give [ a, b, c, d, e, and 2 more ]; exactly five leave count at 0 and
            // take the plain closing.
            if ( notStarted )
            {
                stringBuilder.Append( '[' );
                stringBuilder.Append( ']' );
            }
            else if ( !first && count > 0 )
            {
                stringBuilder.Append( ", and " );
                FormatterRepository<TKind>.Get<int>().Write( stringBuilder, count );
                stringBuilder.Append( " more ]" );
            }
            else
            {
                stringBuilder.Append( ' ' );
                stringBuilder.Append( ']' );
            }
        }
    }
}
