/*
 * Offers Visual Studio code fixes, for C# and Visual Basic, for the diagnostics that the imported
 * quick-action provider declares. The constructor fills its imports from the global MEF
 * composition service and indexes those diagnostics by Id. RegisterCodeFixesAsync maps each
 * incoming diagnostic to its quick-action diagnostic and builds one Roslyn context for the node
 * under the fix span. It then registers every action instance that turns out to be a PsCodeAction.
 * Nothing is offered while the editor option to show diagnostics is off.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Options;
using Microsoft.CodeAnalysis.Text;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Package.Extensions;
using PostSharp.VisualStudio.Package.Services;
using PostSharp.VisualStudio.Package.Services.Language;
using PostSharp.VisualStudio.Package.Services.QuickAction;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickFix;
using PostSharp.VisualStudio.Utils;
using QuickActionContext = PostSharp.VisualStudio.Services.QuickAction.QuickActionContext;

namespace PostSharp.VisualStudio.Package.View.Diagnostics
{
    [ExportCodeFixProvider( "PostSharp", LanguageNames.CSharp, LanguageNames.VisualBasic )]
    [AggregatableClient]
    [FreezableComponent]
    internal class PsCodeFixProvider : CodeFixProvider
    {
        [ Reference ]
        [ Import ]
        private QuickActionProvider quickActionProvider;

        [ Reference ]
        [ Import ]
        private RoslynContextFactory contextFactory;

        [ Reference ]
        [ Import ]
        private Lazy<IOptionsService> optionsService;

        [ Child ]
        private readonly AdvisableDictionary<string, IQuickActionDiagnostic> diagnosticsById;

        public PsCodeFixProvider()
        {
            // Imports must be satisfied before the next step reads quickActionProvider, since the
            // fields are only filled by this call.
            IComponentModel componentModel = (IComponentModel) ServiceProvider.GlobalProvider.GetService( typeof(SComponentModel) );
            componentModel.DefaultCompositionService.SatisfyImportsOnce( this );

            // The Id index is built once here, while FixableDiagnosticIds re-enumerates the
            // provider's diagnostics on every read.
            this.diagnosticsById = this.quickActionProvider.Diagnostics.ToAdvisableDictionary( d => d.Id, d => d );
        }

        public override ImmutableArray<string> FixableDiagnosticIds
        {
            get
            {
                return this.quickActionProvider.Diagnostics.Select( d => d.Id ).ToImmutableArray();
            }
        }

        public override FixAllProvider GetFixAllProvider()
        {
            // Returning null tells Roslyn that no fix-all action is available, so each fix applies
            // to a single diagnostic.
            return null;
        }

        public override async Task RegisterCodeFixesAsync( CodeFixContext codeFixContext )
        {
            if ( !this.optionsService.Value.EditorOptions.ShowDiagnostics )
                return;

            // Find the node at the span.
            SyntaxNode root = await codeFixContext.Document.GetSyntaxRootAsync( codeFixContext.CancellationToken );
            SemanticModel semanticModel = await codeFixContext.Document.GetSemanticModelAsync( codeFixContext.CancellationToken );

            // FindNode returns the smallest node covering the span; the declaring node is resolved
            // from it later by the language adapter.
            SyntaxNode node = root.FindNode( codeFixContext.Span );

            if ( node == null )
                return;

            // The adapter is picked from the node, so C# and Visual Basic trees share the rest of
            // this method.
            var languageAdapter = RoslynLanguageAdapterFactory.Create( node );

            // The context is built lazily, only once a known diagnostic has at least one action,
            // and is then reused for all remaining diagnostics and actions.
            RoslynContext context = null;

            // Create a code action for each diagnostic that we can provide a fix for.
            foreach ( Diagnostic diagnostic in codeFixContext.Diagnostics )
            {
                IQuickActionDiagnostic quickActionDiagnostic;

                if ( !this.diagnosticsById.TryGetValue( diagnostic.Id, out quickActionDiagnostic ) )
                    continue;

                foreach ( var action in quickActionDiagnostic.Actions )
                {
                    if ( context == null )
                    {
                        SyntaxNode declaringNode = languageAdapter.GetDeclaringNode( node );
                        // A missing declaration or symbol ends the whole method rather than
                        // skipping one diagnostic, because every diagnostic shares the same node.
                        if ( declaringNode == null )
                            return;

                        ISymbol symbol = languageAdapter.ToSymbol( declaringNode, semanticModel, false, default( CancellationToken ) );
                        if ( symbol == null )
                            return;

                        context = this.contextFactory.CreateContext( symbol, declaringNode, semanticModel, codeFixContext.Document );

                        // Context stays null here, so creation is retried for the next action.
                        if ( context == null )
                            continue;
                    }

                    // Instances that are not a PsCodeAction, or are null, are silently skipped.
                    PsCodeAction codeAction = action.CreateInstance( context ) as PsCodeAction;

                    if ( codeAction != null )
                        codeFixContext.RegisterCodeFix( codeAction, diagnostic );
                }
            }
        }
    }
}
