/*
 * Holds two advanced settings, a diagnostic-window flag and a delay after symbol file changes,
 * with the class name passed to the base Options.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
    /// <summary>
    /// Synchronized makes calls on an instance run one thread at a time, so property reads and
    /// writes from different threads don't interleave.
    /// </summary>
    [Synchronized]
    internal class AdvancedOptions : Options, IAdvancedOptions
    {
        public AdvancedOptions(IOptionsService optionsService) : base(optionsService, nameof(AdvancedOptions))
        {
        }

        public bool DiagnosticWindow { get; set; }
        public int DelayAfterSymbolFileChanged { get; set; }
    }
}
