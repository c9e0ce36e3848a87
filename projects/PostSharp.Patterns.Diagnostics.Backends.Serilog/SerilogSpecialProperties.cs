// The flags of SerilogLoggingBackendOptions.IncludedSpecialProperties (part 042), which no part declares.
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    /// <summary>
    /// Properties that the Serilog backend adds to each event beside those of the message.
    /// </summary>
    [Flags]
    public enum SerilogSpecialProperties
    {
        None = 0,

        /// <summary>
        /// The indentation of the record (spaces), in the <c>Indent</c> property, in place of indentation in the text.
        /// </summary>
        Indent = 1
    }
}
