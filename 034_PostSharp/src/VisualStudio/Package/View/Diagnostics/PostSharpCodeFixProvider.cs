/*
 * Offers quick-action fixes to Roslyn for the diagnostics that the imported quick action provider
 * declares. The constructor fills the imports from the Visual Studio component model and indexes
 * those diagnostics by id. When fixes are requested and the diagnostics option is on, the code
 * finds the node under the span. It resolves that node's declaring node and symbol once, builds
 * one shared context, and registers every produced `PsCodeAction` against its diagnostic. No
 * fix-all provider is offered.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advised;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Package.Services;
using PostSharp.VisualStudio.Package.Services.Language;
using PostSharp.VisualStudio.Package.Services.QuickAction;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;
using Microsoft.CodeAnalysis.CSharp;
using TextSpan=Microsoft.CodeAnalysis.Text.TextSpan;
namespace PostSharp.VisualStudio.Package.View.Diagnostics
{
    [ExportCodeFixProvider("PostSharp", LanguageNames.CSharp, LanguageNames.VisualBasic)]
    [FreezableComponent]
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

        public PostSharpCodeFixProvider()
        {
            IComponentModel componentModel = (IComponentModel) ServiceProvider.GlobalProvider.GetService( typeof(SComponentModel) );
            // Must run before the next statement, because `quickActionProvider` is only assigned
            // by this import step.
            componentModel.DefaultCompositionService.SatisfyImportsOnce( this );

            this.diagnosticsById = this.quickActionProvider.Diagnostics.ToAdvisableDictionary( d => d.Id, d => d );
        }

        [Child]
        private AdvisableDictionary<string, IQuickActionDiagnostic> diagnosticsById { get; set; }

        /// <summary>
        /// Rebuilt from the provider on every read, unlike `diagnosticsById`, which is filled once
        /// in the constructor.
        /// </summary>
        public override ImmutableArray<string> FixableDiagnosticIds
        {
            get
            {
                return
                    quickActionProvider.Diagnostics.Select( d => d.Id )
                        .ToImmutableArray();
            }
        }

        public override FixAllProvider GetFixAllProvider()
        {
            return null;
        }

        public override async Task RegisterCodeFixesAsync( CodeFixContext codeFixContext )
        {
            // When this editor option is off, nothing is registered and no document work is done.
            if ( optionsService.Value.EditorOptions.ShowDiagnostics )
            {
                SyntaxNode root = await codeFixContext.Document.GetSyntaxRootAsync(codeFixContext.CancellationToken);
                                                                                   
                var model = await codeFixContext.Document.GetSemanticModelAsync(codeFixContext.CancellationToken);

                // Takes the node covering the requested span; every matching diagnostic shares
                // this node and its declaring symbol.
                SyntaxNode triggerNode = root.FindNode( codeFixContext.Span );
                if ( triggerNode != null )
                    {
                    IRoslynLanguageAdapter languageAdapter = RoslynLanguageAdapterFactory.Create( triggerNode );

                    // Created lazily, so documents whose diagnostics have no known id or no
                    // actions never resolve a symbol; once built, it is reused for all later
                    // diagnostics and actions.
                    RoslynContext context = null;
                    foreach ( Diagnostic diagnostic in codeFixContext.Diagnostics )
                    {
                        IQuickActionDiagnostic qaDiagnostic;
                        // Ids not in the dictionary are skipped, so diagnostics from other
                        // analyzers get no fixes here.
                        if ( this.diagnosticsById.TryGetValue( diagnostic.Id, out qaDiagnostic ) )
                        {
                            foreach ( IQuickAction actionInstanceFactory in qaDiagnostic.Actions )
                            {
                                if ( context == null )
                                {
                                    SyntaxNode declaringNode = languageAdapter.GetDeclaringNode( triggerNode );
                                    // Returning ends the whole registration, not just this
                                    // diagnostic, so no fixes are offered for any diagnostic in
                                    // the span.
                                    if ( declaringNode == null )
                                        return;


                                    // A default token is passed here, so this lookup ignores the
                                    // cancellation token of the fix context.
                                    ISymbol symbol = languageAdapter.ToSymbol( declaringNode, model, false , default(System.Threading.CancellationToken));
                                    if ( symbol == null )
                                        return;

                                    context = this.contextFactory.CreateContext( symbol, declaringNode, model,
                                        codeFixContext.Document );
                                    // Skips only the current action; `context` stays null, so the
                                    // next action tries to create it again.
                                    if ( context == null )
                                        continue;

                                }

                                // Instances that are not `PsCodeAction` are dropped without
                                // registering anything.
                                PsCodeAction codeAction =
                                    actionInstanceFactory.CreateInstance( context ) as PsCodeAction;

                                if ( codeAction != null )
                                    codeFixContext.RegisterCodeFix( codeAction, diagnostic );
                            }
                        }
                    }

                }
            }

        }
    }
}
