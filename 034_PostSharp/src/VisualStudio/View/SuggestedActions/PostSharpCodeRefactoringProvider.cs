/*
 * Offers the quick actions of a Visual Studio extension as Roslyn code refactorings for C# and
 * Visual Basic documents. ComputeRefactoringsAsync asks the imported action provider for the quick
 * actions that apply at the selected span, and wraps each one in a CodeActionWrapper. When Roslyn
 * previews a wrapped action, the wrapper rewrites the solution with the action's code rewriters.
 * When the user applies it, the wrapper instead returns a single operation that invokes the action
 * itself. A per-async-flow flag, set during preview, tells these two paths apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeRefactorings;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.SuggestedActions
{
    [ExportCodeRefactoringProvider( "PostSharp", LanguageNames.CSharp, LanguageNames.VisualBasic )]
    [Immutable]
    class PostSharpCodeRefactoringProvider : CodeRefactoringProvider
    {
        [Reference]
        private readonly ImportedServices services = new ImportedServices();

        /// <summary>
        /// Holds the services the provider reads. Until their asynchronous initialization has
        /// completed, ComputeRefactoringsAsync registers nothing.
        /// </summary>
        private class ImportedServices : AsyncInitializedObject
        {
            public IActionInstancesViewModelProvider ActionInstancesViewModelProvider { get; private set; }

            public IEditorOptions EditorOptions { get; private set; }
        }
        

        public override async Task ComputeRefactoringsAsync( CodeRefactoringContext refactoringContext )
        {


            // A request that arrives before the services are ready gets no actions, rather than
            // waiting for them.
            if ( this.services.IsInitialized )
            {
                var cancellationToken = refactoringContext.CancellationToken;
                // With both editor options off, no semantic or syntax work is done at all.
                if ( services.EditorOptions.ShowDiagnostics || services.EditorOptions.ShowSmartTags )
                {

                    var semantibModel = await refactoringContext.Document.GetSemanticModelAsync( cancellationToken );
                    if ( semantibModel != null )
                    {
                        var root = await refactoringContext.Document.GetSyntaxRootAsync( cancellationToken );
                        // If there is no syntax root or no node covering the span, no actions are
                        // offered.
                        var node = root?.FindNode( refactoringContext.Span );
                        if ( node != null )
                        {
                            var location = root.SyntaxTree.GetLocation( refactoringContext.Span );

                            var actions =
                                await services.ActionInstancesViewModelProvider.GetQuickActionInstancesAsync(
                                    refactoringContext, semantibModel, root, location, cancellationToken );

                            if ( actions != null )
                            {
                                foreach ( var action in actions )
                                {

                                    // Registers every action whose rule is not a diagnostic, and
                                    // registers diagnostic actions only while ShowDiagnostics is
                                    // off. For example, ShowSmartTags on with ShowDiagnostics off
                                    // registers all actions, while turning ShowDiagnostics on
                                    // drops the diagnostic ones from this list.
                                    if ( !( action.QuickAction.Rule is IQuickActionDiagnostic ) ||
                                         !services.EditorOptions.ShowDiagnostics )
                                    {
                                        refactoringContext.RegisterRefactoring( new CodeActionWrapper( action, refactoringContext.Document, node ) );
                                    }
                                }

                            }
                        }
                    }
                }
            }



        }



        [Immutable]
        private class CodeActionWrapper : CodeAction
        {
            [Reference]
            private readonly Document document;

            /// <summary>
            /// This flag is true only while a preview is being computed, so ComputeOperationsAsync
            /// can choose the preview path. Being async-local, it does not leak into other flows
            /// that use the same wrapper.
            /// </summary>
            [Reference]
            private readonly AsyncLocal<bool> inPreview = new AsyncLocal<bool>();

            [Reference]
            private readonly SyntaxNode syntaxNode;

            [Reference]
            private readonly IQuickActionInstance action;

            private AsyncRef<RoslynLanguageService> languageService;

            public CodeActionWrapper( IQuickActionInstance action, Document document, SyntaxNode syntaxNode )
            {
                this.action = action;
                this.document = document;
                this.syntaxNode = syntaxNode;
            }

            /// <summary>
            /// An action that opens a dialog gets a trailing ellipsis, so a caption "X" becomes
            /// "X...".
            /// </summary>
            public override string Title => this.action.HasDialog ? this.action.Caption + "..." : this.action.Caption;

            /// <summary>
            /// This is the preview path. If the action supports preview and yields at least one
            /// code rewriter, the language service applies all of them to the solution. Otherwise
            /// the current solution comes back unchanged, so the preview shows no difference.
            /// </summary>
            protected override async Task<Solution> GetChangedSolutionAsync( CancellationToken cancellationToken )
            {
                var previewableAction = this.action as IPreviewableQuickActionInstance;
                if (  previewableAction != null && await previewableAction.IsPreviewSupportedAsync( cancellationToken ) )
                {
                    var codeRewriters = await previewableAction.GetCodeRewritersAsync( cancellationToken );
                    if ( codeRewriters.Count > 0 )
                        return await (await this.languageService.GetValueAsync( cancellationToken )).TransformSolutionAsync( codeRewriters, cancellationToken );
                }

                return this.document.Project.Solution;
            }

            /// <summary>
            /// The flag is set before the base preview runs, so that the operations it computes
            /// through ComputeOperationsAsync take the preview path. The finally clears the flag
            /// for this flow once the base call has returned its task.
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

            /// <summary>
            /// Outside preview, this returns one Operation that runs the action itself instead of a
            /// solution change. During preview, the base implementation builds the change from
            /// GetChangedSolutionAsync.
            /// </summary>
            protected override Task<IEnumerable<CodeActionOperation>> ComputeOperationsAsync( CancellationToken cancellationToken )
            {
                if ( inPreview.Value )
                {
                    return base.ComputeOperationsAsync( cancellationToken );
                }
                else
                {
                    return Task.FromResult<IEnumerable<CodeActionOperation>>( new CodeActionOperation[]
                    {
                        new Operation( action )
                    } );
                }
            }

            [Immutable]
            private class Operation : CodeActionOperation
            {
                [Reference]
                private readonly IQuickActionInstance viewModel;

                public Operation( IQuickActionInstance viewModel )
                {
                    this.viewModel = viewModel;
                }

                public override void Apply( Microsoft.CodeAnalysis.Workspace workspace, CancellationToken cancellationToken )
                {
                    // Apply is synchronous, so this blocks until InvokeAsync finishes.
                    // JoinableTaskFactory.Run is used for the wait so that the action can still
                    // reach the main thread while the caller is blocked.
                    ThreadHelper.JoinableTaskFactory.Run( () => this.viewModel.InvokeAsync( cancellationToken ) );
                }
            }
        }
        
    }
}
