/*
 * Presents one code-fix item together with the diagnostic it addresses and a count of diagnostics,
 * and gives the symbol name for display.
 */
using PostSharp.VisualStudio.Package.View.Diagnostics;
using PostSharp.VisualStudio.Services.Assistance;

namespace PostSharp.VisualStudio.Package.View.Assistance
{
    public class CodeFixViewModel : AssistanceItemViewModel<CodeFixAssistanceItem>
    {
        private DiagnosticInfo diagnostic;

        internal CodeFixViewModel( CodeFixAssistanceItem item, DiagnosticInfo diagnostic, int diagnosticCount )
            : base( item )
        {
            this.DiagnosticCount = diagnosticCount;
            this.diagnostic = diagnostic;
        }

        public int DiagnosticCount { get; private set; }

        /// <summary>
        /// Replaces the item-based Id with the diagnostic's distinct key, so the id follows the
        /// diagnostic rather than the fix.
        /// </summary>
        public override string Id
        {
            get { return this.diagnostic.GetDistinctKey(); }
        }

        public string SymbolName
        {
            // A null format selects Roslyn's default symbol display format.
            get { return this.diagnostic.Symbol.ToDisplayString(null); }
        }

        public DiagnosticInfo Diagnostic
        {
            get { return this.diagnostic; }
        }
    }
}
