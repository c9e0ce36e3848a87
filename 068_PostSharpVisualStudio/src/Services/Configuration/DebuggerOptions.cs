using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
    /// <summary>
    /// Tool options for the debugger.
    /// </summary>
    internal class DebuggerOptions : Options, IDebuggerOptions
    {
        public DebuggerOptions(IOptionsService optionsService) : base(optionsService, nameof(DebuggerOptions))
        {
        }

        /// <inheritdoc />
        public bool FilterCallStack { get; set; }

        /// <inheritdoc />
        public bool StepOverAspects { get; set; }
    }
}
