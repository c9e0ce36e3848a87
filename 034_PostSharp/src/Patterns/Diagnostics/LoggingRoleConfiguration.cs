/*
 * Holds the settings of one logging role: its backend and a per-type cache of abstract sources,
 * which also serve as loggers through ILoggerFactory2. Until a backend is assigned explicitly, the
 * role follows LoggingServices.DefaultBackend through its change event; the first explicit
 * assignment detaches from that event. Every backend change is pushed to each cached source and
 * announced through PropertyChanged.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Configures options on a specific logging role. 
    /// </summary>
    public sealed partial class LoggingRoleConfiguration : INotifyPropertyChanged, ILoggerFactory2
    {
        private LoggingBackend backend;
        /// <summary>
        /// One source per type; under contention GetOrAdd may run the factory more than once, but
        /// only one result is stored and returned.
        /// </summary>
        private readonly ConcurrentDictionary<System.Type, LoggingAbstractSource> abstractSources =
            new ConcurrentDictionary<System.Type, LoggingAbstractSource>();

        [System.Obsolete( "Use LoggingBackend.Options" )]
        public CustomRecordLoggingOptions CustomRecordLoggingOptions { get; } = new CustomRecordLoggingOptions();

        /// <summary>
        /// Starts on the current default backend and listens for later changes to it.
        /// </summary>
        internal LoggingRoleConfiguration(string role)
        {
            this.Role = role;

            this.backend = LoggingServices.DefaultBackend;
            LoggingServices.DefaultBackendChanged += this.OnDefaultBackendChanged;
        }

        /// <summary>
        /// Does nothing once a backend has been assigned explicitly.
        /// </summary>
        private void OnDefaultBackendChanged(object sender, System.EventArgs e)
        {
            if ( !this.IsBackendSpecified )
            {
                this.backend = LoggingServices.DefaultBackend;
                this.OnBackendChanged();
            }
        }

        public string Role { get; }

        public LoggingAbstractSource GetAbstractSource( System.Type type )
        {
            return 
                this.abstractSources.GetOrAdd( type, t => new LoggingAbstractSource( this.Role, t, this.backend ) );
        }

        /// <summary>
        /// Gets or sets the logging backend.
        /// </summary>
        public LoggingBackend Backend
        {
            get => this.backend;
            set
            {
                // When the runtime license has expired, any assigned backend is replaced by
                // NullLoggingBackend.Instance.
                if ( LoggingServices.IsRuntimeLicenseExpired )
                    value = NullLoggingBackend.Instance;

                // Assigning the backend already in use changes nothing, so assigning the current
                // default does not mark the backend as specified.
                if ( value != this.backend )
                {
                    this.backend = value;
                    this.OnBackendChanged();

                    // First explicit assignment: stop following the default backend and report the
                    // flag change.
                    if ( !this.IsBackendSpecified )
                    {
                        this.IsBackendSpecified = true;
                        LoggingServices.DefaultBackendChanged -= this.OnDefaultBackendChanged;
                        this.OnPropertyChanged( nameof(this.IsBackendSpecified) );
                    }
                }
            }
        }

        /// <summary>
        /// Sources cached before the change receive the new backend here; sources created later get
        /// it in GetAbstractSource.
        /// </summary>
        private void OnBackendChanged()
        {
            foreach ( var source in this.abstractSources.Values )
            {
                source.OnBackendChanged( this.backend );
            }

            this.OnPropertyChanged( nameof(this.Backend) );
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="Backend"/> property is specified. If not then the default backend is used.
        /// </summary>
        public bool IsBackendSpecified { get; private set; }

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged( string propertyName )
        {
            this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }

        ILogger2 ILoggerFactory2.GetLogger( System.Type type ) => this.GetAbstractSource( type );
    }
}
