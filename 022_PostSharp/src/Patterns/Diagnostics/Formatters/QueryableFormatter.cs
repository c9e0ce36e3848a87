using System.Linq;
using System.Linq.Expressions;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// Formatter of <see cref="IQueryable"/>. Instead of formatting the queryable objects, this formatter
    /// only formats the corresponding expression tree.
    /// </summary>
    public class QueryableFormatter : Formatter<IQueryable>
    {
        public override void Write(UnsafeStringBuilder stringBuilder, IQueryable value)
        {
            if (value == null)
            {
                stringBuilder.Append('n', 'u', 'l', 'l');
            }
            else
            {
                FormatterRepository<LoggingFormattingRole>.Get<Expression>().Write(stringBuilder, value.Expression);
            }
        }
    }
}
