// The logger interface of the abstract source, through which the manual logging API (PostSharp.Patterns.Common)
// reaches the backend of a role; beside 094's LoggingAbstractSource (partial).
using System;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics
{
    public sealed partial class LoggingAbstractSource : ILogger3
    {
        private readonly string sourceName;

        internal LoggingAbstractSource( string role, string sourceName, LoggingBackend backend )
        {
            this.Role = role ?? throw new ArgumentNullException( nameof(role) );
            this.sourceName = sourceName ?? throw new ArgumentNullException( nameof(sourceName) );
            this.SetBackend( backend );
        }

        /// <summary>
        /// Gets the type source of the current backend for the type (or the name) of this source.
        /// </summary>
        private LoggingTypeSource GetSource( LoggingBackend backend, LoggingVerbosityConfiguration verbosity )
            => this.Type != null ? verbosity.GetSource( this.Role, this.Type ) : verbosity.GetSourceIgnoringCache( this.Role, null, this.sourceName );

        internal void OnBackendChanged( LoggingBackend backend ) => this.SetBackend( backend );

        /// <summary>
        /// Gets what the code of a logged method checks before it logs: the type source in force in the current
        /// context and the context of the current thread.
        /// </summary>
        public LoggingSourceLocalState GetLocalState()
        {
            var source = (LoggingTypeSource) this.GetContextLocalLogger( LogLevel.None ).Instance;

            return new LoggingSourceLocalState( source.Backend.GetThreadContext(), source );
        }

        /// <summary>
        /// Gets the state of the source itself, without its context-local verbosity (see <see cref="GetLocalState"/>).
        /// </summary>
        public LoggingSourceLocalState DefaultState => new LoggingSourceLocalState( this.Source.Backend.GetThreadContext(), this.Source );

        public LoggingBackend Backend => this.Source.Backend;

        public ILoggerFactory3 Factory => LoggingServices.Roles[this.Role];

#pragma warning disable 618
        ILoggerFactory2 ILogger2.Factory => this.Factory;
#pragma warning restore 618

        ILoggingContext ILogger2.CurrentContext => this.Source.Backend.CurrentContext;

        public IContextLocalLogger GetContextLocalLogger() => this.GetContextLocalLogger( LogLevel.None ).Instance;

        public (IContextLocalLogger Instance, bool CanCache) GetContextLocalLogger( LogLevel level )
        {
            var source = this.Source;
            var backend = source.Backend;

            if ( !backend.IsConfigurationContextSensitive )
            {
                return (source, true);
            }

            var verbosity = backend.CurrentContextLocalConfiguration.Verbosity;

            return (ReferenceEquals( verbosity, backend.DefaultVerbosity ) ? source : this.GetSource( backend, verbosity ), false);
        }

        void ILoggerExceptionHandler.OnInvalidUserCode( ref CallerInfo callerInfo, string format, params object[] args )
            => LoggingServices.OnInvalidUserCode( ref callerInfo, this.Source, format, args );

        void ILoggerExceptionHandler.OnInternalException( Exception exception ) => LoggingServices.OnInternalException( exception, this.Source );

        public override string ToString() => $"LoggingAbstractSource Role={this.Role}, Source={this.Type?.FullName ?? this.sourceName}";
    }
}
