using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Utilities;

namespace PostSharp.Patterns.Diagnostics.Transactions.Model
{
    /// <summary>
    /// Represents the configuration of a source.
    /// </summary>
    public sealed class SourceConfigurationModel
    {
        private SourceConfigurationModel()
        {
        }

        /// <summary>
        /// Gets the name of the source.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the level of the source.
        /// </summary>
        public LogLevel Level { get; }

        /// <summary>
        /// Gets the role of the source.
        /// </summary>
        public string Role { get; }
    }
}
