using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics;
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Transactions.Model
{
    /// <summary>
    /// Represents a verbosity configuration.
    /// </summary>
    public sealed class VerbosityConfigurationModel
    {
        /// <summary>
        /// Gets the default log level.
        /// </summary>
        public LogLevel Level { get;  }

        /// <summary>
        /// Gets the list of the sources whose log level is different.
        /// </summary>
        public IReadOnlyList<SourceConfigurationModel> Sources { get; }
    }



}
