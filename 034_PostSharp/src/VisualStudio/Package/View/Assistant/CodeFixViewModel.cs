/*
 * Exposes a code-fix item's diagnostic to the view: the diagnostic's distinct key serves as the
 * item's Id, and its symbol's display string is the name shown.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Package.View.Diagnostics;
using PostSharp.VisualStudio.Services.Assistant;

namespace PostSharp.VisualStudio.Package.View.Assistant
{
    [Immutable]
    public class CodeFixViewModel : AssistantItemViewModel<CodeFixAssistantItem>
    {
        /// <summary>
        /// Marked as a reference, so the diagnostic is not treated as a child of this immutable
        /// model.
        /// </summary>
        [Reference]
        private readonly DiagnosticInfo diagnostic;

        public int DiagnosticCount { get; private set; }

        public override string Id => this.diagnostic.GetDistinctKey();
        public string SymbolName => this.diagnostic.Symbol.ToDisplayString();
        public DiagnosticInfo Diagnostic => this.diagnostic;
    }
}
