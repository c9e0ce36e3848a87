/*
 * Supplies Roslyn code fixes for C# and Visual Basic from the diagnostics and actions published by
 * a quick action provider. The constructor fills its imports from the Visual Studio component
 * model and indexes the provider's diagnostics by Id. When fixes are requested, it finds the node
 * under the span, builds one context from the enclosing declaration's symbol, and registers every
 * action instance that is a PsCodeAction against its diagnostic. Exceptions other than
 * cancellation are reported as fatal rather than propagated.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeFixes;
using PostSharp.VisualStudio.Services.QuickAction;
using System;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.SinceVS140.Services.QuickAction;
using PostSharp.VisualStudio.SinceVS140.Services.Configuration;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using PostSharp.VisualStudio.SinceVS140.Services.Language;
using PostSharp.VisualStudio.SinceVS140.Services;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.SinceVS140.View.Diagnostics
{
    [ExportCodeFixProvider("PostSharp", LanguageNames.CSharp, LanguageNames.VisualBasic)]
    internal class PostSharpCodeFixProvider : CodeFixProvider
    {
        [Import]
        [Reference]
        private QuickActionProvider quickActionProvider;

        [Import]
        [Reference]
        private RoslynContextFactory contextFactory;

        [Import]
        [Reference]
        private Lazy<IOptionsService> optionsService;

        [Child]
        private AdvisableDictionary<string, IQuickActionDiagnostic> diagnosticsById;

        /// <summary>
        /// Imports are filled here by hand, so quickActionProvider is only usable after this call;
        /// the dictionary built on the next line depends on that order.
        /// </summary>
        public PostSharpCodeFixProvider()
        {
            ((IComponentModel) ServiceProvider.GlobalProvider.GetService( typeof(SComponentModel) )).DefaultCompositionService.SatisfyImportsOnce( this );
            // The lookup is taken once at construction, whereas FixableDiagnosticIds re-reads the
            // provider on each access, so the two can differ if the provider's diagnostics change
            // later.
            this.diagnosticsById = this.quickActionProvider.Diagnostics.ToAdvisableDictionary( d => d.Id, d => d );
        }

        public override ImmutableArray<string> FixableDiagnosticIds
        {
            get
            {
                try
                {
                    return this.quickActionProvider.Diagnostics.Select(d => d.Id).ToImmutableArray();
                }
                catch ( Exception x )
                {
                    // Reporting and returning an empty array means no diagnostic ids are claimed
                    // after a failure.
                    PostSharpEnvironment.CurrentProduct.OnFatalException( x );
                    return ImmutableArray<string>.Empty;
                }

            }
        }

        public override FixAllProvider GetFixAllProvider()
        {
            // Returning null tells Roslyn this provider offers no fix-all support.
            return null;
        }

        public override async Task RegisterCodeFixesAsync( CodeFixContext codeFixContext )
        {
            try
            {
                // When the option is off, nothing is registered.
                if ( optionsService.Value.EditorOptions.ShowDiagnostics )
                {
                    var tree = await codeFixContext.Document.GetSyntaxRootAsync( codeFixContext.CancellationToken );
                    var semanticModel = await codeFixContext.Document.GetSemanticModelAsync( codeFixContext.CancellationToken );
                    
                    var node = tree.FindNode( codeFixContext.Span );
                    if ( node != null )
                    {
                        var adapter = RoslynLanguageAdapterFactory.Create( node );
                        // The context is built lazily, only once a matching diagnostic has at
                        // least one action, and then shared by all later diagnostics and actions.
                        RoslynContext context = null;
                        
                        foreach ( var diagnostic in codeFixContext.Diagnostics )
                        {
                            if ( this.diagnosticsById.TryGetValue( diagnostic.Id, out var rule ) )
                            {
                                foreach ( var action in rule.Actions )
                                {
                                    if ( context == null )
                                    {
                                        var rootDeclaration = adapter.GetDeclaringNode( node );
                                        // Returning here abandons every remaining diagnostic, not
                                        // only the current one.
                                        if ( rootDeclaration == null )
                                            return;
                                        var rootSymbol = adapter.ToSymbol( rootDeclaration, semanticModel );
                                        if ( rootSymbol == null )
                                            return;
                                        
                                        context = this.contextFactory.CreateContext( rootSymbol, rootDeclaration, semanticModel, codeFixContext.Document );

                                        // Continuing moves to the next action with context still
                                        // null, so that action tries to create it again.
                                        if ( context == null )
                                            continue;
                                    }

                                    // Instances that are not PsCodeAction, including null, are
                                    // skipped.
                                    if ( action.CreateInstance( context ) is PsCodeAction codeAction )
                                        codeFixContext.RegisterCodeFix( codeAction, diagnostic );
                                }
                            }
                        }
                    }
                }
            }
            catch ( OperationCanceledException )
            {
            }
            catch ( Exception x )
            {
                // Any failure other than cancellation is reported and swallowed, so fixes
                // registered before it remain registered.
                PostSharpEnvironment.CurrentProduct.OnFatalException( x );
            }
        }
    }
}
