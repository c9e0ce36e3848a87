using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Backends;
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.XamarinInsights
{
    /// <summary>
    /// An extension to <see cref="LoggingCategory"/> that marks XamarinInsights as always enabled.
    /// </summary>
    public class XamarinInsightsLoggingCategory : LoggingCategory
    {
        public XamarinInsightsLoggingCategory(LoggingCategoryNamespace parent, string role, Type type)
          : base(parent, role, type)
        {
        }

        protected override bool IsBackendEnabled(LogLevel level)
        {
            // Once the backend is created, it's always enabled for all levels.
            return true;
        }
    }
}
