/*
 * Presents one code-fix assistant item bound to a single diagnostic. Its Id comes from the
 * diagnostic's distinct key, and its symbol name comes from the diagnostic symbol's display
 * string.
 */
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.SinceVS140.View.Diagnostics;
using PostSharp.VisualStudio.Services.Assistant;

namespace PostSharp.VisualStudio.SinceVS140.View.Assistant
{
    [Immutable]
    public class CodeFixViewModel : AssistantItemViewModel<CodeFixAssistantItem>
    {
        [Reference]
        private readonly DiagnosticInfo diagnostic;

        public int DiagnosticCount { get; private set; }

        public override string Id { get { return diagnostic.GetDistinctKey(); } }

        /// <summary>
        /// This uses Roslyn's display format, not the dotted full name from GetFullName.
        /// </summary>
        public string SymbolName { get { return this.diagnostic.Symbol.ToDisplayString(); } }

        public DiagnosticInfo Diagnostic { get { return this.diagnostic; } }
    }
}
