/*
 * Exported through MEF as the quick-action context factory, it builds RoslynContext instances from
 * Roslyn symbols and syntax. Each public CreateContext overload carries an attribute that
 * dispatches it to the GUI thread. Each one constructs the private sealed subclass through the
 * matching base constructor, runs InitializeContext on it and returns it. The explicit interface
 * methods start from a hierarchy or a solution and return an already-completed task.
 */
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.HQ;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using Task = System.Threading.Tasks.Task;
using Document = Microsoft.CodeAnalysis.Document;
using Solution = EnvDTE.Solution;

namespace PostSharp.VisualStudio.Package.Services
{
    [Export( typeof ( IQuickActionContextFactory ) )]
    [Immutable]
    [Aggregatable]
    public partial class RoslynContextFactory : IQuickActionContextFactory
    {

        [DispatchToGuiThread]
        public IRoslynContext CreateContext( [Required]ISymbol symbol, [Required]SemanticModel semanticModel,
                                             [Required]SyntaxNode node, QuickActionFilterCache filterCache )
        {
            // Construction lives in the private helper, which has no dispatch attribute, so this
            // public entry adds only the thread switch.
            return this.CreateContextNonUI( symbol, semanticModel, node, filterCache );
        }

        private IRoslynContext CreateContextNonUI( [Required]ISymbol symbol, [Required]SemanticModel semanticModel,
                                             [Required]SyntaxNode node, QuickActionFilterCache filterCache )
        {
            // Unlike the document overloads, this path passes a null filterCache through
            // unchanged, so the context may hold no cache. The object is fully constructed before
            // InitializeContext receives it.
            var context = new RoslynContextImpl( symbol, semanticModel, node, filterCache );
            this.InitializeContext( context );
            return context;
        }

        [DispatchToGuiThread]
        public IRoslynContext CreateContext( [Required]ISymbol symbol, [Required]SyntaxNode node,
                                             [Required]SemanticModel semanticModel, 
                                             [Required]Document document )
        {
            // The explicit null reaches the next overload, which replaces it with a fresh cache.
            return this.CreateContext( symbol, node, semanticModel, document, filterCache: null );
        }

        [DispatchToGuiThread]
        public IRoslynContext CreateContext( [Required]ISymbol symbol, [Required]SyntaxNode node,
                                             [Required]SemanticModel semanticModel, 
                                             [Required]Document document,
                                             QuickActionFilterCache filterCache = null)
        {
            // Each call without a cache gets its own new instance, so two calls that both pass
            // null never share a cache.
            filterCache = filterCache ?? new ThreadSafeQuickActionFilterCache();

            // Passing null as the hierarchy means the resulting context's Hierarchy property is
            // null.
            var context = new RoslynContextImpl( symbol, node, semanticModel, document, null, filterCache );
            this.InitializeContext( context );
            return context;
        }


        [DispatchToGuiThread]
        public IRoslynContext CreateContext( [Required]ISymbol symbol, [Required]SyntaxNode node,
                                             [Required]SemanticModel semanticModel, 
                                             [Required]Document document,
                                             [Required]IVsHierarchy hierarchy, 
                                             QuickActionFilterCache filterCache = null)
        {
            // Defaults the cache the same way as the document-only overload; here the hierarchy is
            // required, so the context carries both document and hierarchy.
            filterCache = filterCache ?? new ThreadSafeQuickActionFilterCache();
            var context = new RoslynContextImpl( symbol, node, semanticModel, document, hierarchy, filterCache );
            this.InitializeContext( context );
            return context;
        }

        [ExceptionHandler]
        Task<IRoslynContext> IQuickActionContextFactory.Create( [Required]IVsHierarchy hierarchy )
        {
            // The context is built synchronously and Task.FromResult wraps the finished value.
            // Callers awaiting it get no real asynchrony, and an exception during construction is
            // thrown from the call itself rather than stored in the task.
            return Task.FromResult<IRoslynContext>( this.CreateContextNonUI( hierarchy ) );
        }

        [ExceptionHandler]
        Task<IRoslynContext> IQuickActionContextFactory.Create( [Required]Solution solution )
        {
            // Same synchronous pattern, but starting from the EnvDTE solution instead of a
            // hierarchy.
            return Task.FromResult<IRoslynContext>( this.CreateContextNonUI( solution ) );
        }

        [Immutable]
        [Aggregatable]
        private sealed class RoslynContextImpl : RoslynContext
        {
            public RoslynContextImpl( ISymbol symbol, SemanticModel semanticModel,
                                      SyntaxNode node, QuickActionFilterCache filterCache )
                : base( symbol, semanticModel, node, filterCache )
            {
            }

            public RoslynContextImpl( ISymbol symbol, SyntaxNode node, SemanticModel semanticModel,
                                      Document document, IVsHierarchy hierarchy, QuickActionFilterCache filterCache )
                : base( symbol, node, semanticModel, document, hierarchy, filterCache )
            {
            }
        }
    }
}
