using PostSharp.Patterns.Diagnostics.Backends;

namespace PostSharp.Patterns.Diagnostics.Backends.ApplicationInsights
{
    /// <summary>
    /// <see cref="TextFormattingOptions"/> for the <see cref="ApplicationInsightsLoggingCategory"/> class. 
    /// </summary>
    public class ApplicationInsightsFormattingOptions : TextFormattingOptions
    {
        /// <summary>
        /// Initializes a new <see cref="ApplicationInsightsFormattingOptions"/>.
        /// </summary>
        public ApplicationInsightsFormattingOptions()
        {
        }
    }
}
