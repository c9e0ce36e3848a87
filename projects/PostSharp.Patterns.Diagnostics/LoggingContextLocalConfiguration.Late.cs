// Members of the context-local configuration and its scope that the main-line contexts and transactions (022) use,
// beside 095's declarations (partial).
namespace PostSharp.Patterns.Diagnostics
{
    public partial class LoggingContextLocalConfiguration
    {
        /// <summary>
        /// Gets whether the configuration can be used (its verbosity configuration is not disposed).
        /// </summary>
        public bool IsEnabled => this.Verbosity != null && !this.Verbosity.IsDisposed;
    }

    public partial struct LoggingContextLocalConfigurationScope
    {
        /// <summary>
        /// Gets the configuration in force while the scope is open.
        /// </summary>
        public LoggingContextLocalConfiguration Configuration => this.backend?.CurrentContextLocalConfiguration;
    }
}
