/*
 * Offers PostSharp quick actions as Roslyn code refactorings for C# and Visual Basic documents.
 * ComputeRefactoringsAsync asks the view model provider for the quick actions at the selected
 * span. It registers PsCodeAction items directly and wraps every other view model in
 * CodeActionWrapper. The wrapper's preview shows a simulated attribute addition, but applying it
 * runs a single Operation that invokes the view model instead of applying a Roslyn document
 * change. A per-wrapper thread-local flag lets ComputeOperationsAsync tell a preview request from
 * a real application.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Composition;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeRefactorings;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.View.QuickActions;
using PostSharp.VisualStudio.SinceVS140.Services;
using PostSharp.VisualStudio.SinceVS140.Services.Language;
using PostSharp.VisualStudio.SinceVS140.Services.QuickAction;

namespace PostSharp.VisualStudio.SinceVS140.View.SuggestedActions
{
    [ExportCodeRefactoringProvider( "PostSharp", LanguageNames.CSharp, LanguageNames.VisualBasic )]
    [Immutable]
    class PostSharpCodeRefactoringProvider : CodeRefactoringProvider
    {
        /// <summary>
        /// Each service is held as Lazy, so it is created only when its Value is first read during
        /// a refactoring request.
        /// </summary>
        [Reference]
        readonly Lazy<IActionInstancesViewModelProvider> actionInstancesViewModelProvider;

        [Reference]
        readonly Lazy<IOptionsService> optionsService;

        [Reference]
        readonly Lazy<VisualStudioWorkspace> workspace;

        [Reference]
        readonly Lazy<RoslynContextFactory> contextFactory;

        [ImportingConstructor]
        public PostSharpCodeRefactoringProvider( Lazy<VisualStudioWorkspace> workspace, Lazy<IOptionsService> optionsService,
                                                 Lazy<IActionInstancesViewModelProvider> actionInstancesViewModelProvider,
                                                 Lazy<RoslynContextFactory> contextFactory )
        {
            this.workspace = workspace;
            this.optionsService = optionsService;
            this.actionInstancesViewModelProvider = actionInstancesViewModelProvider;
            this.contextFactory = contextFactory;
        }

        public override async Task ComputeRefactoringsAsync( CodeRefactoringContext refactoringContext )
        {
            // When both diagnostics and smart tags are turned off in the editor options, no
            // refactorings are offered at all.
            if ( this.optionsService.Value.EditorOptions.ShowDiagnostics || this.optionsService.Value.EditorOptions.ShowSmartTags )
            {
                // The semantic model and syntax root are both passed on to the view model
                // provider, so the method returns early without registering anything if either is
                // null.
                var semanticModel = await refactoringContext.Document.GetSemanticModelAsync( refactoringContext.CancellationToken );
                if ( semanticModel != null )
                {
                    var root = await refactoringContext.Document.GetSyntaxRootAsync( refactoringContext.CancellationToken );
                    if ( root != null )
                    {
                        // The node covering the selected span is the target that the wrapper later
                        // decorates when it builds a preview.
                        var node = root.FindNode( refactoringContext.Span );
                        if ( node != null )
                        {
                            var location = root.SyntaxTree.GetLocation( refactoringContext.Span );
                            var quickActionInstanceViewModels =
                                this.actionInstancesViewModelProvider.Value.GetQuickActionInstanceViewModels(
                                    refactoringContext, semanticModel, root, location );

                            // A null result from the provider means there is nothing to register.
                            if ( quickActionInstanceViewModels != null )
                            {
                                foreach ( var quickActionInstanceViewModel in quickActionInstanceViewModels )
                                {
                                    var codeAction =
                                        quickActionInstanceViewModel.Action as PsCodeAction;

                                    if ( codeAction != null )
                                    {
                                        // PsCodeAction items are registered here only while
                                        // ShowDiagnostics is off. With it on, they are skipped,
                                        // and only wrapped view models are offered.
                                        if ( !this.optionsService.Value.EditorOptions.ShowDiagnostics )
                                        {
                                            refactoringContext.RegisterRefactoring( codeAction );
                                        }
                                    }
                                    else
                                    {
                                        // Any view model whose Action is not a PsCodeAction is
                                        // adapted to Roslyn through the wrapper, which keeps the
                                        // document and target node for building the preview.
                                        refactoringContext.RegisterRefactoring(
                                            new CodeActionWrapper( quickActionInstanceViewModel, refactoringContext.Document, node ) );
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Bridges a quick action view model to Roslyn's CodeAction. Previews come from
        /// GetChangedDocumentAsync, while a real application goes through Operation.
        /// </summary>
        [Immutable]
        private class CodeActionWrapper : CodeAction
        {
            [Reference]
            readonly Document document;

            /// <summary>
            /// The flag is true only while ComputePreviewOperationsAsync runs on the current
            /// thread. ComputeOperationsAsync reads it to choose between a document-change preview
            /// and the invoking Operation.
            /// </summary>
            [Reference]
            readonly ThreadLocal<bool> inPreview;

            [Reference]
            readonly IRoslynLanguageAdapter languageAdapter;

            [Reference]
            readonly SyntaxNode syntaxNode;

            [Reference]
            readonly QuickActionInstanceViewModel viewModel;

            public override string Title
            {
                get { return this.viewModel.Title; }
            }

            /// <summary>
            /// Roslyn's base operation computation reaches this method, so its result is what the
            /// preview pane displays.
            /// </summary>
            protected override Task<Document> GetChangedDocumentAsync( CancellationToken cancellationToken )
            {
                // if quick action doesn't have dialog we are able to add attribute & show it's preview
                if ( this.viewModel.Action is CustomAttributeQuickActionInstance quickActionInstance )
                {
                    // Returning the unchanged document gives an empty preview for actions that
                    // open a dialog or need a package installed.
                    if ( !IsPreviewAvailable( quickActionInstance ) )
                    {
                        return Task.FromResult( this.document );
                    }

                    // The root is taken from the tree that owns the stored node, so the adapter
                    // can locate that node inside it.
                    var root = this.syntaxNode.SyntaxTree.GetRoot();
                    var newRoot = this.languageAdapter.AddAttribute( root, this.syntaxNode, new AttributeDescription
                    {
                        Imports = quickActionInstance.GetImports().ToImmutableList(),
                        Name = quickActionInstance.AttributeName
                    } );

                    // This changed document only feeds the preview. Applying the action runs
                    // Operation, which invokes the view model.
                    return Task.FromResult( this.document.WithSyntaxRoot( newRoot ) );
                }
                return Task.FromResult( this.document );
            }

            protected override Task<IEnumerable<CodeActionOperation>> ComputePreviewOperationsAsync( CancellationToken cancellationToken )
            {
                try
                {
                    // The base implementation calls ComputeOperationsAsync, which must see the
                    // flag as true so that it returns document-change operations.
                    this.inPreview.Value = true;
                    return base.ComputePreviewOperationsAsync( cancellationToken );
                }
                finally
                {
                    // The flag is reset in finally, so later calls on this thread take the apply
                    // path even if the base call throws.
                    this.inPreview.Value = false;
                }
            }

            protected override Task<IEnumerable<CodeActionOperation>> ComputeOperationsAsync( CancellationToken cancellationToken )
            {
                // Outside a preview, a single Operation replaces the attribute edit, so the view
                // model's own logic performs the change.
                if (this.inPreview.Value)
                {
                    return base.ComputeOperationsAsync( cancellationToken );
                }
                return Task.FromResult<IEnumerable<CodeActionOperation>>(new[] {new Operation(this.viewModel)});
            }

            private static bool IsPreviewAvailable( CustomAttributeQuickActionInstance quickActionInstance )
            {
                // we are faking attribute addition to provide preview
                // that is why we can't have QuickAction with dialog
                // and additionally there is no point in doing so as we might need additional information through dialog
                return !quickActionInstance.HasDialog &&
                       !quickActionInstance.RequiresPackageInstallation;
            }

            /// <summary>
            /// A Roslyn operation whose Apply delegates to the quick action view model.
            /// </summary>
            [Immutable]
            private class Operation : CodeActionOperation
            {
                [Reference]
                readonly QuickActionInstanceViewModel viewModel;

                public Operation( QuickActionInstanceViewModel viewModel )
                {
                    this.viewModel = viewModel;
                }

                public override void Apply( Workspace workspace, CancellationToken cancellationToken )
                {
                    // The view model's Invoke receives the cancellation token. The workspace
                    // passed to Apply is not touched here.
                    this.viewModel.Invoke( cancellationToken );
                }
            }

            public CodeActionWrapper( QuickActionInstanceViewModel viewModel, Document document, SyntaxNode syntaxNode )
            {
                this.viewModel = viewModel;
                this.document = document;
                this.syntaxNode = syntaxNode;
                // Each wrapper gets its own thread-local flag that starts as false on every
                // thread.
                this.inPreview = new ThreadLocal<bool>( () => false );
                // The adapter is chosen from the syntax node so that attribute insertion matches
                // the node's language.
                this.languageAdapter = RoslynLanguageAdapterFactory.Create( syntaxNode );
            }
        }
    }
}
