/*
 * Bundles a Roslyn diagnostic with the symbol and project it concerns, as an immutable value.
 */
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;


namespace PostSharp.VisualStudio.SinceVS140.View.Diagnostics
{
    [Immutable]
    public class DiagnosticInfo
    {
        /// <summary>
        /// The Required contracts reject null for each of the three arguments.
        /// </summary>
        public DiagnosticInfo([Required] Diagnostic diagnostic, [Required] ISymbol symbol, [Required] Project project)
        {
            this.Diagnostic = diagnostic;
            this.Symbol = symbol;
            this.Project = project;
        }

        [Reference]
        public Diagnostic Diagnostic { get; private set; }

        [Reference]
        public ISymbol Symbol { get; private set; }

        [Reference]
        public Project Project { get; private set; }

        /// <summary>
        /// Joins the symbol's metadata name and the diagnostic id, so Run and X1 give Run:X1. The
        /// project is left out, so equal pairs from different projects share a key.
        /// </summary>
        public string GetDistinctKey()
        {
            return this.Symbol.MetadataName + ":" + this.Diagnostic.Id;
        }
    }
}
