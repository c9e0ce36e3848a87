using System;
using Microsoft.ApplicationInsights;
using PostSharp.Patterns.Diagnostics.Backends;

namespace PostSharp.Patterns.Diagnostics.Backends.ApplicationInsights
{
    /// <summary>
    /// Implementation of <see cref="LoggingCategory"/> for the <see cref="ApplicationInsightsLoggingBackend"/> class.
    /// The category is enabled when the <see cref="TelemetryClient"/> of the backend is enabled.
    /// </summary>
    public class ApplicationInsightsLoggingCategory : LoggingCategory
    {
        /// <summary>
        /// Initializes a new <see cref="ApplicationInsightsLoggingCategory"/>.
        /// </summary>
        /// <param name="parent">Parent <see cref="LoggingCategoryNamespace"/>, or <b>null</b> for a root category.</param>
        /// <param name="role">Role (namespace for roots, simple name for other categories).</param>
        /// <param name="type"><see cref="Type"/> or <b>null</b> in the category is for a namespace.</param>
        public ApplicationInsightsLoggingCategory( LoggingCategoryNamespace parent, string role, Type type )
            : base( parent, role, type )
        {
        }

        /// <summary>
        /// Determines if the backend is enabled for a given log level.
        /// </summary>
        /// <param name="level">Log level.</param>
        /// <returns><see langword="true"/> if the backend is enabled for this level, otherwise <see langword="false"/>.</returns>
        protected override bool IsBackendEnabled( LogLevel level )
        {
            return ApplicationInsightsLoggingBackend.Instance.TelemetryClient.IsEnabled();
        }
        
    }
}
