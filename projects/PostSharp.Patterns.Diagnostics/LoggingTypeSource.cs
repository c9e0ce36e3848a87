using System;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Transactions;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// The source of the records of a type (or of a source name) in a role, for a logging backend: a node of the
    /// verbosity tree of a <see cref="LoggingVerbosityConfiguration"/> that tells whether a level is enabled. Each
    /// backend derives its own type source and says whether it writes a level (<see cref="IsBackendEnabled"/>). As an
    /// <see cref="IContextLocalLogger"/>, it serves the manual logging API (<see cref="LogSource"/>).
    /// </summary>
    public abstract class LoggingTypeSource : LoggingNamespaceSource, IContextLocalLogger, ITransactionAwareContextLocalLogger
    {
        [Obsolete( "Use the constructor that takes a source name." )]
        protected LoggingTypeSource( LoggingNamespaceSource parent, Type type )
            : this( parent, type?.FullName, type )
        {
        }

        /// <summary>
        /// Initializes a new <see cref="LoggingTypeSource"/>.
        /// </summary>
        /// <param name="parent">The parent namespace (or declaring type).</param>
        /// <param name="sourceName">The name of the source: a simple name, or a full (dotted) name.</param>
        /// <param name="type">The type whose records the source gives, or <c>null</c> for a source created from a name.</param>
        protected LoggingTypeSource( LoggingNamespaceSource parent, string sourceName, Type type )
            : base( parent ?? throw new ArgumentNullException( nameof(parent) ), GetName( sourceName, type ), GetFullName( parent, sourceName, type ) )
        {
            this.SourceType = type;
            this.VerbosityManager = parent.VerbosityManager;
        }

        private static string GetName( string sourceName, Type type )
        {
            if ( type != null )
            {
                return type.Name;
            }

            if ( string.IsNullOrEmpty( sourceName ) )
            {
                throw new ArgumentNullException( nameof(sourceName) );
            }

            var lastDot = sourceName.LastIndexOf( '.' );

            return lastDot >= 0 ? sourceName.Substring( lastDot + 1 ) : sourceName;
        }

        private static string GetFullName( LoggingNamespaceSource parent, string sourceName, Type type )
        {
            if ( type != null )
            {
                return type.FullName;
            }

            if ( sourceName.IndexOf( '.' ) >= 0 || string.IsNullOrEmpty( parent.FullName ) )
            {
                return sourceName;
            }

            return parent.FullName + "." + sourceName;
        }

        /// <summary>
        /// Gets the type whose records the source gives, or <c>null</c> for a source created from a name.
        /// </summary>
        public Type SourceType { get; }

        /// <summary>
        /// Gets the configuration of the role of the source.
        /// </summary>
        public LoggingRoleConfiguration Options => LoggingServices.Roles[this.Role];

        /// <summary>
        /// Gets whether records of a level are written: the verbosity configuration is enabled, the level is at least
        /// the minimal level of the source, and the backend writes it.
        /// </summary>
        public bool IsEnabled( LogLevel level )
        {
            if ( level == LogLevel.None || this.Level == LogLevel.None || level < this.Level )
            {
                return false;
            }

            var verbosityManager = this.VerbosityManager;

            if ( verbosityManager != null && !verbosityManager.IsEnabled )
            {
                return false;
            }

            return this.IsBackendEnabled( level );
        }

        /// <summary>
        /// When overridden by a backend, tells whether the backend writes records of a level.
        /// </summary>
        protected abstract bool IsBackendEnabled( LogLevel level );

        internal bool IsBackendEnabled2( LogLevel level ) => this.IsBackendEnabled( level );

        /// <summary>
        /// Tells whether an activity with given properties opens a transaction, as the transaction policies of the
        /// backend say.
        /// </summary>
        internal virtual TransactionRequirement GetTransactionRequirement( in TransactionProperties properties )
            => this.Backend.TransactionPolicySelector?.GetTransactionRequirement( in properties ) ?? default;

        void ITransactionAwareContextLocalLogger.ApplyTransactionRequirements( ref OpenActivityOptions options )
        {
            if ( this.Backend.TransactionPolicySelector != null && !options.TransactionRequirement.RequiresTransaction )
            {
                options.TransactionRequirement = this.GetTransactionRequirement( new TransactionProperties( in options ) );
            }
        }

        ILoggingContext IContextLocalLogger.OpenActivity( in OpenActivityOptions options, ref CallerInfo callerInfo )
            => this.Backend.OpenCustomActivityContext( this, in options, options.IsAsync, null );

        void IContextLocalLogger.ResumeActivity( ILoggingContext context, ref CallerInfo callerInfo )
        {
            if ( context is SuspendableLoggingContext suspendable )
            {
                suspendable.Resume();
            }
        }

        void IContextLocalLogger.SuspendActivity( ILoggingContext context, ref CallerInfo callerInfo )
        {
            if ( context is SuspendableLoggingContext suspendable )
            {
                suspendable.Suspend();
            }
        }

        ICustomLogRecordBuilder IContextLocalLogger.GetRecordBuilder( in CustomLogRecordOptions options, ref CallerInfo callerInfo, ILoggingContext context )
        {
            var loggingContext = (LoggingContext) context;

            if ( loggingContext == null )
            {
                ThreadLoggingContext threadContext = null;
                loggingContext = this.Backend.OpenEphemeralContext( this, ref threadContext );
            }

            var recordOptions = options;
            var recordInfo = new CustomLogRecordInfo( this, ref recordOptions, ref callerInfo );

            return loggingContext.GetCustomRecordBuilder( ref recordInfo );
        }

        public override string ToString() => $"{this.GetType().Name} Role={this.Role}, Name={this.FullName}, Level={this.Level}";
    }
}
