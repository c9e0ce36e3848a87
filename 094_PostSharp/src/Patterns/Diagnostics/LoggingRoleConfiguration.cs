/*
 * Configuration for one logging role: its backend and a per-type cache of LoggingAbstractSource.
 * Until a backend is set explicitly, the configuration follows LoggingServices.DefaultBackend
 * through the DefaultBackendChanged event. The first assignment that actually changes the backend
 * marks it as specified and unsubscribes. Every backend change re-points all cached abstract
 * sources before PropertyChanged is raised, so listeners see the sources already updated.
 */
using PostSharp.Patterns.Diagnostics.Backends.Null;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;

namespace PostSharp.Patterns.Diagnostics
{
    public sealed class LoggingRoleConfiguration : INotifyPropertyChanged
    {
        private LoggingBackend backend;
        private readonly ConcurrentDictionary<Type, LoggingAbstractSource> abstractSources = new();

        public CustomRecordLoggingOptions CustomRecordLoggingOptions { get; } = new();

        internal LoggingRoleConfiguration(string role)
        {
            this.Role = role;
            this.backend = LoggingServices.DefaultBackend;

            // The static event keeps this instance reachable until the handler is removed when a
            // backend is specified.
            LoggingServices.DefaultBackendChanged += this.OnDefaultBackendChanged;
        }

        private void OnDefaultBackendChanged(object? sender, EventArgs e)
        {
            if ( !this.IsBackendSpecified )
            {
                this.backend = LoggingServices.DefaultBackend;
                this.OnBackendChanged();
            }
        }

        public string Role { get; }

        public LoggingAbstractSource GetAbstractSource( Type type )
        {
            // Sources are cached per type. A new source binds to the backend current at creation
            // time and is updated later by OnBackendChanged.
            return this.abstractSources.GetOrAdd(
                type,
                t => new LoggingAbstractSource( this.Role, t, this.backend));
        }

        public LoggingBackend Backend
        {
            get => this.backend;
            set
            {
                // While the runtime license is expired, any assigned backend is replaced by the
                // null backend.
                if ( LoggingServices.IsRuntimeLicenseExpired )
                {
                    value = NullLoggingBackend.Instance;
                }

                // Assigning the backend already in use does nothing, not even marking it
                // specified. Setting the current default backend therefore keeps the role
                // following later default changes.
                if ( value != this.backend )
                {
                    this.backend = value;
                    this.OnBackendChanged();
                    if ( !this.IsBackendSpecified )
                    {
                        this.IsBackendSpecified = true;
                        LoggingServices.DefaultBackendChanged -= this.OnDefaultBackendChanged;
                        this.OnPropertyChanged(nameof(this.IsBackendSpecified));
                    }
                }
            }
        }

        private void OnBackendChanged()
        {
            foreach ( var abstractSource in this.abstractSources.Values )
            {
                abstractSource.SetBackend(this.backend);
            }

            this.OnPropertyChanged(nameof(this.Backend));
        }

        public bool IsBackendSpecified { get; private set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
