/*
 * Ties a role and a type to the backend's type source, which SetBackend replaces whenever the
 * role's backend changes. LoggingRoleConfiguration.OnBackendChanged makes that call for every
 * cached instance. IsEnabled forwards to the source, but if the source throws, the exception goes
 * to LoggingServices.OnInternalException and false is returned. A failing backend therefore
 * silences logging instead of throwing into the caller.
 */
using PostSharp.Patterns.Contracts;
using System;

namespace PostSharp.Patterns.Diagnostics
{
    public sealed partial class LoggingAbstractSource
    {
        private LoggingTypeSource source;

        internal LoggingAbstractSource( [Required] string role, [Required] Type type, LoggingBackend backend )
        {
            this.Type = type;
            this.Role = role;

            this.SetBackend(backend);
        }

        public string Role { get; }

        public Type Type { get; }

        [Required]
        public LoggingTypeSource Source
        {
            get => this.source;
            private set => this.source = value;
        }

        internal void SetBackend( [Required] LoggingBackend backend)
        {
            this.Source = backend.GetSource(this.Role, this.Type);
        }

        public bool IsEnabled( LogLevel level )
        {
            try
            {
                return this.Source.IsEnabled( level );
            }
            catch(Exception e)
            {
                LoggingServices.OnInternalException(e, this.Source);
                return false;
            }
        }
    }
}
