using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Formats message texts; the weaver installs one (see <see cref="MessageSource.Formatter"/>) that writes code
    /// elements under their readable names.
    /// </summary>
    public interface IMessageFormatter
    {
        string Format( string format, params object[] arguments );

        string Format( IFormatProvider provider, string format, params object[] arguments );
    }
}
