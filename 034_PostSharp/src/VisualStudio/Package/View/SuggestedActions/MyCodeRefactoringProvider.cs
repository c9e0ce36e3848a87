/*
 * Offers Roslyn code refactorings for the declaration at the selected span. It maps the span's
 * node to its declaring node and symbol and builds a context from them. It asks the quick-action
 * provider for actions and registers each one either directly or through a wrapper. The wrapper
 * previews a custom attribute as an in-memory syntax edit. Applying the wrapper runs the quick
 * action's own view model instead. The MEF imports are frozen once satisfied, so the provider
 * holds no other mutable state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeRefactorings;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Text.Operations;
using PostSharp.Extensibility;
using PostSharp.HQ.Wizard.Progress;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Package.Services;
using PostSharp.VisualStudio.Package.Services.Language;
using PostSharp.VisualStudio.Package.Services.QuickAction;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.View.QuickActions;

namespace PostSharp.VisualStudio.Package.View.SuggestedActions
{
    [Freezable]
    [ExportCodeRefactoringProvider( "PostSharp", new[] { "C#", "Visual Basic" } )]
    internal class MyCodeRefactoringProvider : CodeRefactoringProvider
    {
        [Import, Reference]
        private QuickActionProvider QuickActionProvider { get; set; }

        [Import, Reference]
        private RoslynContextFactory ContextFactory { get; set; }

        [Import, Reference]
        private Lazy<IOptionsService> OptionsService { get; set; }

        // MEF assigns the imported properties before this callback runs, so freezing here locks
        // the object only after all three references are in place.
        [OnImportsSatisfied]
        public void OnImportsSatisfied()
        {
            ( (IFreezable) this ).Freeze();
        }
        
        public override async Task ComputeRefactoringsAsync( CodeRefactoringContext refactoringContext )
        {
            var semanticModel = await refactoringContext.Document.GetSemanticModelAsync( refactoringContext.CancellationToken );
            var syntaxTree = await refactoringContext.Document.GetSyntaxRootAsync( refactoringContext.CancellationToken );

            // FindNode returns the smallest node covering the span. The language adapter, chosen
            // by that node's language, then maps it to a declaration. If there is no declaration
            // or no symbol, nothing is offered.
            var node = syntaxTree.FindNode( refactoringContext.Span );

            if (node == null)
            {
                return;
            }

            var adapter = RoslynLanguageAdapterFactory.Create( node );

            var declaringNode = adapter.GetDeclaringNode( node );

            if ( declaringNode == null )
            {
                return;
            }
            
            var symbol = adapter.ToSymbol( declaringNode, semanticModel );

            // From here the declaration itself is the target, so each wrapper below edits the
            // declaration rather than the inner node the span hit.
            node = declaringNode;

            if ( symbol == null )
            {
                return;
            }

            var roslynContext = this.ContextFactory.CreateContext( symbol, declaringNode, semanticModel, refactoringContext.Document );

            if ( roslynContext != null )
            {
                var actions = this.QuickActionProvider.GetActionInstancesViewModel( roslynContext, refactoringContext.CancellationToken );

                foreach ( var action in actions )
                {

                    // Actions that already are PsCodeAction instances are Roslyn code actions
                    // themselves and need no wrapper.
                    var postSharpCodeAction = action.Action as PsCodeAction;

                    if ( postSharpCodeAction != null )
                    {
                        // These actions are registered only while the editor option
                        // ShowDiagnostics is off. When it is on, they are skipped and nothing else
                        // is registered for them.
                        if ( !this.OptionsService.Value.EditorOptions.ShowDiagnostics  )
                        {
                            // Call the RegisterRefactoring method to expose the action as part as the actions.
                            refactoringContext.RegisterRefactoring( postSharpCodeAction );
                        }
                    }
                    else
                    {
                        // Every other action is wrapped with the document and the declaration
                        // node, so Roslyn can show a preview and later apply it.
                        refactoringContext.RegisterRefactoring( new CodeActionWrapper( action, refactoringContext.Document, node ) );
                    }
                }
            }
        }

        [ImmutableAttribute]
        private class CodeActionWrapper : CodeAction
        {
            [Reference]
            private readonly QuickActionInstanceViewModel viewModel;

            [Reference]
            private readonly Document document;

            [Reference]
            private readonly SyntaxNode syntaxNode;

            /// <summary>
            /// Each thread starts with false. The flag is true only while
            /// ComputePreviewOperationsAsync runs on that thread, and it tells
            /// ComputeOperationsAsync which result to produce.
            /// </summary>
            [Reference]
            private readonly ThreadLocal<bool> inPreview = new ThreadLocal<bool>( () => false );

            [Reference]
            private readonly IRoslynLanguageAdapter languageAdapter;

            public CodeActionWrapper( QuickActionInstanceViewModel viewModel, Document document, SyntaxNode syntaxNode )
            {
                this.viewModel = viewModel;
                this.document = document;
                this.syntaxNode = syntaxNode;
                this.languageAdapter = RoslynLanguageAdapterFactory.Create( syntaxNode );
            }

            public override string Title
            {
                get { return this.viewModel.Title; }
            }

            /// <summary>
            /// A quick action counts as interactive if it opens a dialog or if any of its
            /// auto-complete tasks is long running. Such actions get no text preview.
            /// </summary>
            private static bool RequiresUserInteraction(QuickActionInstance quickActionInstance)
            {
                if (quickActionInstance.HasDialog)
                {
                    return true;
                }

                if (quickActionInstance.GetTasks(autoComplete: true).Any(t => t.IsLongRunning))
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Builds the document shown in the preview. Only custom-attribute actions without user
            /// interaction change it. Every other case returns the original document unchanged.
            /// </summary>
            protected override Task<Document> GetChangedDocumentAsync(CancellationToken cancellationToken)
            {
                var customAttributeQuickActionInstance = this.viewModel.Action as CustomAttributeQuickActionInstance;

                if (customAttributeQuickActionInstance != null)
                {
                    if(RequiresUserInteraction(customAttributeQuickActionInstance))
                    {
                        return Task.FromResult(this.document);
                    }

                    // The root comes from the declaration's own tree. That tree belongs to
                    // this.document, because the node was found in that document's syntax root.
                    var root = this.syntaxNode.SyntaxTree.GetRoot();

                    // The attribute name and the action's imports go to the adapter, which returns
                    // a new root containing the added attribute.
                    var editedRoot = this.languageAdapter.AddAttribute(root, this.syntaxNode, new AttributeDescription()
                    {
                        Imports = customAttributeQuickActionInstance.GetImports().ToImmutableList(),
                        Name = customAttributeQuickActionInstance.AttributeName
                    });

                    var editedDocument = this.document.WithSyntaxRoot(editedRoot);
                    return Task.FromResult(editedDocument);
                }
				
				return Task.FromResult(this.document);
            }

            /// <summary>
            /// The base implementation calls ComputeOperationsAsync. Raising the flag makes that
            /// call return the document-change preview instead of the invoking Operation. The
            /// finally block resets the flag even if the call throws.
            /// </summary>
            protected override Task<IEnumerable<CodeActionOperation>> ComputePreviewOperationsAsync( CancellationToken cancellationToken )
            {
                try
                {
                    this.inPreview.Value = true;
                    return base.ComputePreviewOperationsAsync( cancellationToken );
                }
                finally
                {
                    this.inPreview.Value = false;
                }
            }

            protected override Task<IEnumerable<CodeActionOperation>> ComputeOperationsAsync( CancellationToken cancellationToken )
            {
                if ( this.inPreview.Value )
                {
                    return base.ComputeOperationsAsync( cancellationToken );
                }
                else
                {
                    // When the action is actually applied, the real change comes from the quick
                    // action itself, which may open dialogs or run tasks. It does not come from
                    // the edited document computed above.
                    return Task.FromResult<IEnumerable<CodeActionOperation>>( new CodeActionOperation[] { new Operation( this.viewModel ) } );
                }
            }

            [ImmutableAttribute]
            private class Operation : CodeActionOperation
            {
                /// <summary>
                /// Holds only the view model. Applying the action needs nothing else.
                /// </summary>
                [Reference]
                private QuickActionInstanceViewModel viewModel;

                public Operation( QuickActionInstanceViewModel viewModel )
                {
                    this.viewModel = viewModel;
                }

                /// <summary>
                /// The workspace argument is not used. The view model performs its own changes and
                /// receives only the cancellation token.
                /// </summary>
                public override void Apply(Workspace workspace, CancellationToken cancellationToken)
                {
                    viewModel.Invoke( cancellationToken );
                }
            }
        }
    }
}
