/*
 * Holds the Roslyn state for one quick-action request: a symbol, its semantic model and syntax
 * node, and a filter cache. It can also hold the containing document and the Visual Studio project
 * hierarchy. Values are set once, in protected constructors, so instances can only be built
 * through a derived type.
 */
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Options;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.Package.Services
{
    [Immutable]
    [Aggregatable]
    public class RoslynContext : IRoslynContext
    {
        /// <summary>
        /// Used when no document is known, so Document and Hierarchy stay null and consumers must
        /// check them before use. The parameter order here is symbol, semantic model, then node.
        /// </summary>
        protected RoslynContext( [Required]ISymbol symbol, [Required] SemanticModel semanticModel,
                                 SyntaxNode node, QuickActionFilterCache filterCache )
        {
            this.FilterCache = filterCache;
            this.Symbol = symbol;
            this.SemanticModel = semanticModel;
            this.SyntaxNode = node;
        }

        /// <summary>
        /// Sets every getter-only property. Document and hierarchy lack [Required], so either may
        /// be null. In this overload the node comes before the semantic model.
        /// </summary>
        protected RoslynContext(
                                [Required]ISymbol symbol, 
                                [Required]SyntaxNode node,
                                [Required]SemanticModel semanticModel, 
                                Document document , 
                                IVsHierarchy hierarchy,
                                QuickActionFilterCache filterCache )
        {
            this.Document = document;
            this.Hierarchy = hierarchy;
            this.FilterCache = filterCache;
            this.Symbol = symbol;
            this.SemanticModel = semanticModel;
            this.SyntaxNode = node;
        }

        public Document Document { get; }

        public IVsHierarchy Hierarchy { get; }

        public QuickActionFilterCache FilterCache { get; }

        public ISolutionService SolutionService { get; private set; }

        public SemanticModel SemanticModel { get; }

        public SyntaxNode SyntaxNode { get; }

        public ISymbol Symbol { get; }
    }
}
