using log4net;

namespace PostSharp.Patterns.Diagnostics.Backends.Log4Net
{
    /// <summary>
    /// Represents a logging category that uses the <see cref="Log4NetLoggingBackend"/>.
    /// </summary>
    public class Log4NetLoggingCategory : LoggingTypeSource
    {
        internal readonly ILog Logger;
   
        /// <summary>
        /// Initializes a new <see cref="Log4NetLoggingCategory"/>.
        /// </summary>
        /// <param name="parent">Logging category parent</param>
        /// <param name="role">Logging category rol</param>
        /// <param name="type">Logging category type</param>
        /// <param name="formattingOptions">Formatting options</param>
        public Log4NetLoggingCategory( LoggingNamespaceSource parent, System.Type type, Log4NetFormattingOptions formattingOptions) : base( parent, type.FullName, type )
        {
            this.Logger = formattingOptions.GetLogger( this );
        }

        /// <inheritdoc />
        protected override bool IsBackendEnabled(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Trace:
                case LogLevel.Debug:
#pragma warning disable 618 // .NET 4.0 support
#pragma warning disable 612
                    return this.Logger.IsDebugEnabled;
                case LogLevel.Info:
                    return this.Logger.IsInfoEnabled;
                case LogLevel.Warning:
                    return this.Logger.IsWarnEnabled;
                case LogLevel.Error:
                    return this.Logger.IsErrorEnabled;
                case LogLevel.Critical:
                    return this.Logger.IsFatalEnabled;    
#pragma warning restore 612
#pragma warning restore 618
                default:
                    return false;
            }
        }
    }
}
