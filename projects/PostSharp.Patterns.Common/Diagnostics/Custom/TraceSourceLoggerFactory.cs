/*
 * Sends log records as plain text lines to System.Diagnostics trace sources. The singleton
 * Instance serves both the older and the current factory interfaces. Each call creates a Factory
 * bound to a role, which creates a Logger per type or source name, and each Logger opens its own
 * TraceSource named after the role. For every record, GetRecordBuilder returns a fresh
 * RecordBuilder that starts the line with the source name, appends the items and parameters the
 * message writes into it, and emits the line with one TraceEvent in Complete. Activities carry no
 * state: opening one returns an empty context, and suspending or resuming does nothing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Custom
{
    /// <summary>
    /// The logger factory that the <see cref="Utilities.ServiceLocator"/> holds until the logging library registers its
    /// own: records go, as text lines, to the <see cref="System.Diagnostics.TraceSource"/> named after the role (off
    /// unless the application configures it).
    /// </summary>
#pragma warning disable 618
    internal sealed class TraceSourceLoggerFactory : ILoggerFactory, ILoggerFactoryProvider3
#pragma warning restore 618
    {
        /// <summary>
        /// Holds no state of its own; every factory and logger it hands out is created fresh on
        /// each call.
        /// </summary>
        public static readonly TraceSourceLoggerFactory Instance = new TraceSourceLoggerFactory();

#pragma warning disable 618
        /// <summary>
        /// The type's full name becomes the prefix of every line this logger writes.
        /// </summary>
        ILogger ILoggerFactory.GetLogger( string role, Type type ) => new Logger( role, type.FullName );

        ILoggerFactory2 ILoggerFactoryProvider.GetLoggerFactory( string role ) => new Factory( role );
#pragma warning restore 618

        public ILoggerFactory3 GetLoggerFactory3( string role ) => new Factory( role );

        /// <summary>
        /// Binds a role, so every logger it creates uses the same trace source name.
        /// </summary>
        private sealed class Factory : ILoggerFactory3
        {
            private readonly string role;

            public Factory( string role )
            {
                this.role = role;
            }

            public ILogger3 GetLogger( Type type ) => new Logger( this.role, type.FullName );

            public ILogger3 GetLogger( string sourceName ) => new Logger( this.role, sourceName );

#pragma warning disable 618
            ILogger2 ILoggerFactory2.GetLogger( Type type ) => this.GetLogger( type );
#pragma warning restore 618
        }

        private sealed class Logger : ILogger3, IContextLocalLogger
        {
            private readonly TraceSource traceSource;
            private readonly string sourceName;

            public Logger( string role, string sourceName )
            {
                this.Role = role;
                this.sourceName = sourceName;
                // Each logger builds its own TraceSource, so loggers of the same role share the
                // source name but not the instance.
                this.traceSource = new TraceSource( "PostSharp.Patterns." + role );
            }

            public string Role { get; }

            /// <summary>
            /// A new Factory on each read; nothing is cached.
            /// </summary>
            public ILoggerFactory3 Factory => new Factory( this.Role );

#pragma warning disable 618
            ILoggerFactory2 ILogger2.Factory => this.Factory;
#pragma warning restore 618

            /// <summary>
            /// No ambient context is tracked, so this is always null.
            /// </summary>
            public ILoggingContext CurrentContext => null;

            public IContextLocalLogger GetContextLocalLogger() => this;

            /// <summary>
            /// The logger itself serves every level, so callers may cache it.
            /// </summary>
            public (IContextLocalLogger Instance, bool CanCache) GetContextLocalLogger( LogLevel level ) => (this, true);

            /// <summary>
            /// format uses the composite style of string.Format ({0}, {1}) with the invariant
            /// culture, not the {name} placeholders of formatted messages; the text is written as a
            /// Warning with event id 0.
            /// </summary>
            public void OnInvalidUserCode( ref CallerInfo callerInfo, string format, params object[] args )
                => this.traceSource.TraceEvent( TraceEventType.Warning, 0, string.Format( CultureInfo.InvariantCulture, format, args ) );

            public void OnInternalException( Exception exception ) => this.traceSource.TraceEvent( TraceEventType.Error, 0, exception.ToString() );

            /// <summary>
            /// Trace and Debug both become Verbose; LogLevel.None and any value not listed fall to
            /// Critical.
            /// </summary>
            private static TraceEventType GetEventType( LogLevel level )
            {
                switch ( level )
                {
                    case LogLevel.Trace:
                    case LogLevel.Debug:
                        return TraceEventType.Verbose;

                    case LogLevel.Info:
                        return TraceEventType.Information;

                    case LogLevel.Warning:
                        return TraceEventType.Warning;

                    case LogLevel.Error:
                        return TraceEventType.Error;

                    default:
                        return TraceEventType.Critical;
                }
            }

            /// <summary>
            /// None is excluded first because GetEventType would turn it into Critical, which would
            /// otherwise count as enabled whenever Critical events are.
            /// </summary>
            public bool IsEnabled( LogLevel level ) => level != LogLevel.None && this.traceSource.Switch.ShouldTrace( GetEventType( level ) );

            /// <summary>
            /// Returns a new, empty context for each activity; the options and caller information
            /// are not used.
            /// </summary>
            public ILoggingContext OpenActivity( in OpenActivityOptions options, ref CallerInfo callerInfo ) => new Activity();

            public void ResumeActivity( ILoggingContext context, ref CallerInfo callerInfo )
            {
            }

            public void SuspendActivity( ILoggingContext context, ref CallerInfo callerInfo )
            {
            }

            /// <summary>
            /// One new builder per record; the caller information and context are ignored, and only
            /// the level and kind are taken from options.
            /// </summary>
            public ICustomLogRecordBuilder GetRecordBuilder( in CustomLogRecordOptions options, ref CallerInfo callerInfo, ILoggingContext context = null )
                => new RecordBuilder( this, options.Level, options.Kind );

            private sealed class RecordBuilder : ICustomLogRecordBuilder
            {
                private readonly Logger logger;
                private readonly LogLevel level;
                private readonly LogRecordKind kind;
                /// <summary>
                /// Accumulates the whole line, which begins with the source name and ": " and
                /// reaches the trace source only in Complete.
                /// </summary>
                private readonly StringBuilder text = new StringBuilder();
                private Exception exception;
                /// <summary>
                /// Whether the current item has written a name-value pair yet, which decides
                /// between "(" and ", " and whether EndWriteItem closes a parenthesis.
                /// </summary>
                private bool hasParameters;

                public RecordBuilder( Logger logger, LogLevel level, LogRecordKind kind )
                {
                    this.logger = logger;
                    this.level = level;
                    this.kind = kind;
                    this.text.Append( logger.sourceName ).Append( ": " );
                }

                public void BeginWriteItem( CustomLogRecordItem item, in CustomLogRecordTextOptions options )
                {
                    // An activity outcome follows whatever the builder already holds, so it is set
                    // off with ": ".
                    if ( item == CustomLogRecordItem.ActivityOutcome )
                    {
                        this.text.Append( ": " );
                    }

                    if ( options.Name != null )
                    {
                        this.text.Append( options.Name );
                    }

                    // Reset for each item, so each item gets its own parenthesised list.
                    this.hasParameters = false;
                }

                public void EndWriteItem( CustomLogRecordItem item )
                {
                    if ( this.hasParameters )
                    {
                        this.text.Append( ')' );
                    }
                }

                /// <summary>
                /// Hidden parameters leave no trace; NameValuePair ones add "name = " inside a
                /// parenthesised list; any other mode writes the bare value in place. Example:
                /// NameValuePair parameters a = 1 and b = "x" after the name "Load" give Load(a =
                /// 1, b = "x") once EndWriteItem closes the list.
                /// </summary>
                public void WriteCustomParameter<T>( int index, in CharSpan parameterName, T value, in CustomLogParameterOptions options )
                {
                    if ( options.Mode == CustomLogParameterMode.Hidden )
                    {
                        return;
                    }

                    if ( options.Mode == CustomLogParameterMode.NameValuePair )
                    {
                        this.text.Append( this.hasParameters ? ", " : "(" );
                        this.hasParameters = true;
                        this.text.Append( parameterName.ToString() ).Append( " = " );
                    }

                    // Strings are wrapped in double quotes; other values are formatted with the
                    // invariant culture, so 1.5 prints as 1.5 in every locale.
                    this.text.Append( value is string s ? "\"" + s + "\"" : Convert.ToString( value, CultureInfo.InvariantCulture ) ?? "null" );
                }

                public void WriteCustomString( in CharSpan str ) => this.text.Append( str.ToString() );

                public void SetException( Exception exception ) => this.exception = exception;

                /// <summary>
                /// Execution time does not appear in the text line.
                /// </summary>
                public void SetExecutionTime( double executionTime, bool isOvertime )
                {
                }

                /// <summary>
                /// Example: source "Orders", a SemanticMessage "Load" and kind CustomActivityEntry
                /// give the line "Orders: Load: started"; kinds not listed add no suffix.
                /// </summary>
                public void Complete()
                {
                    switch ( this.kind )
                    {
                        case LogRecordKind.CustomActivityEntry:
                            this.text.Append( ": started" );
                            break;

                        case LogRecordKind.CustomActivitySuccess:
                            this.text.Append( ": succeeded" );
                            break;

                        case LogRecordKind.CustomActivityFailure:
                        case LogRecordKind.CustomActivityException:
                            this.text.Append( ": failed" );
                            break;
                    }

                    // The exception's ToString, stack trace included, follows the outcome after ".
                    // ".
                    if ( this.exception != null )
                    {
                        this.text.Append( ". " ).Append( this.exception );
                    }

                    // The record kind doubles as the event id, and the mapped level is the event
                    // type; TraceEvent also applies the source's own switch.
                    this.logger.traceSource.TraceEvent( GetEventType( this.level ), (int) this.kind, this.text.ToString() );
                }

                /// <summary>
                /// Holds nothing to release; the builder is simply dropped after Complete.
                /// </summary>
                public void Dispose()
                {
                }
            }

            /// <summary>
            /// Empty context returned by OpenActivity: fixed values, no properties, and only
            /// IsDisposed ever changes.
            /// </summary>
            private sealed class Activity : ILoggingContext
            {
                public bool IsDisposed { get; private set; }

                public int RecycleId => 0;

                public bool IsAsync => false;

                public string SyntheticId => null;

                /// <summary>
                /// Visits nothing, since this context holds no properties.
                /// </summary>
                [Obsolete]
                public void ForEachProperty( LoggingPropertyVisitor<object> visitor, bool includeAncestors = true )
                {
                }

                [Obsolete]
                public void ForEachProperty<T>( LoggingPropertyVisitor<T> visitor, ref T state, bool includeAncestors = true )
                {
                }

                public void Dispose() => this.IsDisposed = true;
            }
        }
    }
}
