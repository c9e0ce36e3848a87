using System;
using System.Linq;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// Formatter of <see cref="Lazy{T}"/>.
    /// </summary>
    /// <typeparam name="TKind">Formatter kind.</typeparam>
    /// <typeparam name="T">Type of object wrapped by the <see cref="Lazy{T}"/> instance.</typeparam>
    public class LazyFormatter<TKind, T> : Formatter<Lazy<T>> where TKind : FormattingRole, new()
    {
        public override void Write(UnsafeStringBuilder stringBuilder, Lazy<T> value)
        {
            if (value == null)
                stringBuilder.Append('n', 'u', 'l', 'l');
            else if (!value.IsValueCreated)
                stringBuilder.Append("not created");
            else
                FormatterRepository<TKind>.Get<T>().Write(stringBuilder, value.Value);
        }
    }
}
