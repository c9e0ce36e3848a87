// Stands in for the logging library's FormatterRepository<TRole> (PostSharp.Patterns.Formatters) until the logging
// library builds; the log-file project then references it and drops this folder. Members: those the log-file code
// calls. Values are formatted the way the logging library formats them by default: null as "null", strings quoted,
// other values with the invariant culture.
using System;
using System.Globalization;

namespace PostSharp.Patterns.Formatters
{
    internal interface IFormatter<in T>
    {
        void Write( UnsafeStringBuilder stringBuilder, T value );
    }

    internal static class FormatterRepository<TRole>
    {
        public static IFormatter<T> Get<T>() => DefaultFormatter<T>.Instance;

        private sealed class DefaultFormatter<T> : IFormatter<T>
        {
            public static readonly DefaultFormatter<T> Instance = new DefaultFormatter<T>();

            public void Write( UnsafeStringBuilder stringBuilder, T value )
            {
                switch ( (object) value )
                {
                    case null:
                        stringBuilder.Append( "null" );
                        break;

                    case string s:
                        stringBuilder.Append( "\"" + s + "\"" );
                        break;

                    case IFormattable formattable:
                        stringBuilder.Append( formattable.ToString( null, CultureInfo.InvariantCulture ) );
                        break;

                    default:
                        stringBuilder.Append( value.ToString() );
                        break;
                }
            }
        }
    }
}
