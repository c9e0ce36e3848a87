namespace PostSharp.Patterns.Diagnostics.Backends.Multiplexer
{
    /// <summary>
    /// A class for storing <see cref="MultiplexerBackend"/> options.
    /// </summary>
    public sealed class MultiplexerLoggingOptions : LoggingBackendOptions
    {
        // No additional settings.
    }
}
