/*
 * Formats an IQueryable by its expression tree rather than its results, so logging a query does
 * not enumerate it.
 */
using PostSharp.Patterns.Formatters;
using System.Linq;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    public class QueryableFormatter : Formatter<IQueryable>
    {
        public override void Write( UnsafeStringBuilder stringBuilder, IQueryable value )
        {
            if ( value == null )
            {
                stringBuilder.Append( 'n', 'u', 'l', 'l' );
            }
            else
            {
                // This always uses the Expression formatter registered under
                // LoggingFormattingRole.
                FormatterRepository<LoggingFormattingRole>.Get<System.Linq.Expressions.Expression>().Write( stringBuilder, value.Expression );
            }
        }
    }
}
