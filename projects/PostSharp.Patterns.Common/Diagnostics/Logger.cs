/*
 * Older form of the logging API, in which the level is passed to each call and messages are built
 * from a formatting string. Each call resolves the level through LogSource.WithLevel and writes a
 * FormattedMessageBuilder message with default options and the captured caller info.
 */
using System;
using System.Runtime.CompilerServices;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom.Messages;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// The older form of the manual logging API: a logger of a role and a type whose methods take the level and a
    /// formatting string (see <see cref="FormattedMessageBuilder"/>). It writes through a <see cref="LogSource"/>.
    /// </summary>
    public sealed class Logger
    {
        private Logger( LogSource source )
        {
            this.Source = source;
        }

        /// <summary>
        /// Each call returns a new Logger, but LogSource.Get caches the source per role and type,
        /// so these loggers share one source. A null type or role throws ArgumentNullException.
        /// </summary>
        public static Logger GetLogger( string role, Type type ) => new Logger( LogSource.Get( type, role ) );

        public static Logger GetLogger( Type type ) => GetLogger( LoggingRoles.Custom, type );

        public LogSource Source { get; }

        public bool IsEnabled( LogLevel level ) => this.Source.IsEnabled( level );

        [MethodImpl( MethodImplOptions.NoInlining )]
        public void Write( LogLevel level, string text )
        {
            var callerInfo = CallerInfo.GetDynamic( 1 );
            // WithLevel throws ArgumentOutOfRangeException for a level outside None to Critical,
            // outside WriteImpl's try block, so that error does reach the caller.
            this.Source.WithLevel( level ).Write( FormattedMessageBuilder.Formatted( text ), null, default, ref callerInfo );
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        public void Write<T>( LogLevel level, string formattingString, T arg )
        {
            var callerInfo = CallerInfo.GetDynamic( 1 );
            this.Source.WithLevel( level ).Write( FormattedMessageBuilder.Formatted( formattingString, arg ), null, default, ref callerInfo );
        }

        /// <summary>
        /// This overload is for callers that already hold a CallerInfo, so it needs no NoInlining
        /// or stack capture.
        /// </summary>
        public void Write<T>( LogLevel level, string formattingString, T arg, ref CallerInfo callerInfo )
            => this.Source.WithLevel( level ).Write( FormattedMessageBuilder.Formatted( formattingString, arg ), null, default, ref callerInfo );

        [MethodImpl( MethodImplOptions.NoInlining )]
        public void Write( LogLevel level, string formattingString, params object[] args )
        {
            var callerInfo = CallerInfo.GetDynamic( 1 );
            this.Source.WithLevel( level ).Write( FormattedMessageBuilder.Formatted( formattingString, args ), null, default, ref callerInfo );
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        public void WriteException( LogLevel level, Exception exception, string formattingString, params object[] args )
        {
            var callerInfo = CallerInfo.GetDynamic( 1 );
            // The exception is attached to the record at the given level; the level is not raised
            // to Error as LogActivity.SetException does.
            this.Source.WithLevel( level ).Write( FormattedMessageBuilder.Formatted( formattingString, args ), exception, default, ref callerInfo );
        }

        public override string ToString() => "Logger " + this.Source;
    }
}
