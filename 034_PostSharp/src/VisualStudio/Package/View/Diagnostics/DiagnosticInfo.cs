/*
 * Pairs a Roslyn diagnostic with the symbol of the declaration it concerns and the Roslyn project
 * it belongs to, fixing all three at construction.
 */
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;
using System.Collections.Immutable;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package.View.Diagnostics
{
    [Immutable][Aggregatable]
    public partial class DiagnosticInfo
    {
        /// <summary>
        /// All three parameters carry Required contracts, so a null argument is rejected before any
        /// property is assigned.
        /// </summary>
        public DiagnosticInfo( [Required]Diagnostic diagnostic, [Required]ISymbol declarationSymbol,
                               [Required]Microsoft.CodeAnalysis.Project codeAnalysisProject)
        {
            this.Diagnostic = diagnostic;
            this.DeclarationSymbol = declarationSymbol;
            this.CodeAnalysisProject = codeAnalysisProject;
        }
    }
}
