/*
 * Writes records of Warning level or above to the debugger output, the console, or both, as chosen
 * in the constructor. Each record passes through the nested RecordBuilder, which hands its level,
 * message text and exception to Write. The nested TypeSource reports every level as enabled, so
 * all level filtering happens in Write. CreateFromDefaultBackend can run this backend through a
 * MultiplexerBackend next to LoggingServices.DefaultBackend.
 */
using PostSharp.Patterns.Diagnostics.Backends.Multiplexer;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;
using System;
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends
{
    /// <summary>
    /// A logging backend that forwards log records to the Debugger output window or the console.
    /// </summary>
    /// <remarks>
    /// This class is intented to conveniently log logging backend themselves.
    /// </remarks>
    public class MetaLoggingBackend : TextLoggingBackend
    {
        /// <summary>
        /// Set only in the constructor; Write checks both flags separately, so both outputs may be
        /// used for one record.
        /// </summary>
        private readonly bool toConsole;
        private readonly bool toDebugger;

        /// <summary>
        /// One options object per backend, returned on every call, so settings changed through
        /// Options persist.
        /// </summary>
        private readonly TextLoggingBackendOptions options = new TextLoggingBackendOptions();

        public MetaLoggingBackend() : this( true, true )
        {

        }
        public MetaLoggingBackend( bool toConsole, bool toDebugger )
        {
            this.toConsole = toConsole;
            this.toDebugger = toDebugger;
        }

        /// <summary>
        /// With both flags false, the default backend is returned as is, with no multiplexer;
        /// otherwise records reach both the default backend and a new instance.
        /// </summary>
        public static LoggingBackend CreateFromDefaultBackend( bool toConsole = true, bool toDebugger = true )
        {
            if ( toConsole || toDebugger )
            {
                return new MultiplexerBackend( LoggingServices.DefaultBackend, new MetaLoggingBackend( toConsole, toDebugger ) );
            }
            else
            {
                return LoggingServices.DefaultBackend;
            }
        }

        public sealed override LogRecordBuilder CreateRecordBuilder()
        {
            return new RecordBuilder( this );
        }

        protected sealed override LoggingTypeSource CreateTypeSource( LoggingNamespaceSource parent, Type type )
        {
            return new TypeSource( parent, type );
        }

        protected override TextLoggingBackendOptions GetTextBackendOptions()
        {
            return this.options;
        }

        /// <summary>
        /// Levels below Warning return early. With an exception, each line of its text goes on a
        /// new line after " &gt; ": message "Failed" plus exception text "A" and "B" on two lines
        /// gives "Failed", " &gt; A", " &gt; B".
        /// </summary>
        protected virtual void Write( LogLevel level, UnsafeString message, Exception? exception )
        {
            if ( level < LogLevel.Warning )
            {
                return;
            }

            var messageString = message.ToString();

            if ( exception != null )
            {
                messageString += Environment.NewLine + " > " + string.Join( Environment.NewLine + " > ", exception.ToString().Split( new[] { Environment.NewLine }, StringSplitOptions.None ) );
            }

            if ( this.toDebugger )
            {
                // A failure in Debugger.Log is swallowed, so the console write below still runs.
                try
                {
                    Debugger.Log( 100, "PostSharp.Patterns.Diagnostics", messageString );
                }
                catch
                {

                }
            }

            if ( this.toConsole )
            {
                System.Console.WriteLine( messageString );
            }
        }

        private class RecordBuilder : TextLogRecordBuilder
        {
            public RecordBuilder( TextLoggingBackend backend )
                : base( backend )
            {
            }

            /// <summary>
            /// The cast holds because only MetaLoggingBackend.CreateRecordBuilder creates this
            /// builder.
            /// </summary>
            protected override void Write( UnsafeString message )
            {
                ( (MetaLoggingBackend) this.Backend ).Write( this.Level, message, this.Exception );
            }
            
        }


        private class TypeSource : LoggingTypeSource
        {
            public TypeSource( LoggingNamespaceSource parent, Type sourceType )
                : base( parent, sourceType.FullName!, sourceType )
            {
            }

            /// <summary>
            /// Returning true for every level leaves the Warning threshold to
            /// MetaLoggingBackend.Write.
            /// </summary>
            protected override bool IsBackendEnabled( LogLevel level )
            {
                return true;
            }
        }
    }
}
