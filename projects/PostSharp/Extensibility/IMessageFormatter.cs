using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Formats the text of messages (set by the weaver's host in <see cref="MessageSource.Formatter"/>, which then
    /// names code elements as they stand in source).
    /// </summary>
    public interface IMessageFormatter
    {
        string Format( IFormatProvider provider, string format, params object[] arguments );
    }
}
