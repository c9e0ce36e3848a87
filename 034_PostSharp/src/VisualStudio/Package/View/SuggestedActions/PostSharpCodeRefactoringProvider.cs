/*
 * Offers Roslyn code refactorings for C# and Visual Basic by turning the quick actions that
 * QuickActionProvider produces into code actions. ComputeRefactoringsAsync finds the syntax node
 * under the requested span and builds a quick action context from the document, semantic model and
 * location. It then registers each action, either directly or wrapped in CodeActionWrapper. The
 * wrapper previews custom-attribute actions by adding the attribute to the syntax tree, but
 * applying any wrapped action runs the view model's Invoke rather than returning a changed
 * document. A thread-local flag tells the wrapper whether Roslyn is asking for a preview or for
 * the real operations.
 */
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Patterns.Diagnostics;
using PostSharp.VisualStudio.Package.Advising.Shared;
using PostSharp.VisualStudio.Package.Services;
using PostSharp.VisualStudio.Package.Services.Language;
using PostSharp.VisualStudio.Package.Services.QuickAction;
using PostSharp.VisualStudio.Package.View.Helpers;
using PostSharp.VisualStudio.Package.VisualStudio;
using PostSharp.VisualStudio.Services.Common.Types;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.View.QuickActions;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeRefactorings;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Package.View.SuggestedActions.TypeMemberAccessors;
using PostSharp.VisualStudio.Services.Text;

namespace PostSharp.VisualStudio.Package.View.SuggestedActions
{
    [ExportCodeRefactoringProvider("PostSharp", LanguageNames.CSharp, LanguageNames.VisualBasic)]
    [Immutable]
    internal class PostSharpCodeRefactoringProvider : CodeRefactoringProvider
    {
        [Reference]
        private readonly QuickActionProvider quickActionProvider;
        [Reference]
        private readonly RoslynContextFactory contextFactory;
        [Reference]
        private readonly Lazy<IOptionsService> optionsService;

        [ImportingConstructor]
        public PostSharpCodeRefactoringProvider( QuickActionProvider quickActionProvider, RoslynContextFactory contextFactory, Lazy<IOptionsService> optionsService )
        {
            this.quickActionProvider = quickActionProvider;
            this.contextFactory = contextFactory;
            this.optionsService = optionsService;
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
            /// Per-thread flag set by ComputePreviewOperationsAsync around the base call, so
            /// ComputeOperationsAsync can tell a preview request from an apply request made on the
            /// same thread.
            /// </summary>
            [Reference]
            private readonly ThreadLocal<bool> inPreview;
            [Reference]
            private readonly IRoslynLanguageAdapter languageAdapter;

            public override string Title => this.viewModel.Title;

            // Do not preview attributes that require a package installation. The install package
            // action will install the package and apply other modifications.
            private static bool IsPreviewAvailable(CustomAttributeQuickActionInstance quickActionInstance) {
                // Actions that open a dialog are also excluded; either condition makes
                // GetChangedDocumentAsync return the document unchanged, so the preview shows no
                // edit.
                return !quickActionInstance.HasDialog && !quickActionInstance.RequiresPackageInstallation;
            }

            public CodeActionWrapper(QuickActionInstanceViewModel viewModel, Document document, SyntaxNode syntaxNode)
            {
                this.inPreview = new ThreadLocal<bool>(() => false);
                this.viewModel = viewModel;
                this.document = document;
                this.syntaxNode = syntaxNode;
                // The adapter is picked from the node, so the attribute added in the preview uses
                // the node's language syntax.
                this.languageAdapter = RoslynLanguageAdapterFactory.Create(syntaxNode);
            }

            /// <summary>
            /// Reached through the base ComputeOperationsAsync only while previewing. Actions that
            /// are not custom-attribute actions, or are not previewable, yield the original
            /// document.
            /// </summary>
            protected override Task<Document> GetChangedDocumentAsync(CancellationToken cancellationToken)
            {
                var customAttributeQuickActionInstance = (viewModel.Action as CustomAttributeQuickActionInstance);
                if (customAttributeQuickActionInstance != null                          ) {
                    if (!IsPreviewAvailable(customAttributeQuickActionInstance)) {
                        return Task.FromResult(document);
                    }
                    // The root comes from the node's own tree, so syntaxNode is found in it when
                    // AddAttribute inserts the attribute with its name and required imports.
                    var documentRoot = syntaxNode.SyntaxTree.GetRoot();
                    var documentWithAttribute = languageAdapter.AddAttribute(
                        documentRoot,
                        syntaxNode,
                        new AttributeDescription
                        {
                            Imports = customAttributeQuickActionInstance.GetImports().ToImmutableList(),
                            Name = customAttributeQuickActionInstance.AttributeName
                        });
                    return Task.FromResult(document.WithSyntaxRoot(documentWithAttribute));
                }
                return Task.FromResult(document);
            }

            /// <summary>
            /// The base preview computation calls ComputeOperationsAsync. Setting the flag first
            /// makes that call produce document edits from GetChangedDocumentAsync instead of the
            /// Operation that would run the action. The finally block resets the flag even if the
            /// base call throws.
            /// </summary>
            protected override Task<IEnumerable<CodeActionOperation>> ComputePreviewOperationsAsync( CancellationToken cancellationToken )
            {
                Task<IEnumerable<CodeActionOperation>> result;
                try
                {
                    this.inPreview.Value = true;
                    result = base.ComputePreviewOperationsAsync(cancellationToken);
                }
                finally
                {
                    this.inPreview.Value = false;
                }

                return result;
            }

            /// <summary>
            /// Outside a preview, the only operation returned is one that runs the quick action
            /// itself, so Roslyn applies no document edits of its own.
            /// </summary>
            protected override Task<IEnumerable<CodeActionOperation>> ComputeOperationsAsync(CancellationToken cancellationToken) 
            {
                if (this.inPreview.Value)
                {
                    return base.ComputeOperationsAsync(cancellationToken);
                }
                else
                {
                    return
                        Task.FromResult<IEnumerable<CodeActionOperation>>(new CodeActionOperation[] { new Operation(this.viewModel) });
                }
            }

            [ImmutableAttribute]
            private class Operation : CodeActionOperation
            {
                [Reference]
                private QuickActionInstanceViewModel viewModel;

                public Operation( QuickActionInstanceViewModel viewModel )
                {
                    this.viewModel = viewModel;
                }

                public override void Apply(Workspace workspace, CancellationToken cancellationToken)
                {
                    // The workspace is ignored; the view model performs whatever change the action
                    // makes.
                    this.viewModel.Invoke(cancellationToken);
                }
            }
        }

        public override async Task ComputeRefactoringsAsync( CodeRefactoringContext refactoringContext )
        {
            SyntaxNode node;
            
            var semanticModel = await refactoringContext.Document.GetSemanticModelAsync( refactoringContext.CancellationToken );
            var root = await refactoringContext.Document.GetSyntaxRootAsync( refactoringContext.CancellationToken );

            // With both flags false, trivia is not searched and the outermost node whose span
            // matches is returned when several share it.
            node = root.FindNode( refactoringContext.Span, false, false );

            if ( node != null )
            {
                IVsHierarchy hierarchy = this.contextFactory.GetHierarchy( refactoringContext.Document );
                // The span is turned into a Location of this tree, which the context factory uses
                // to resolve what the caret is on.
                var unitResolver = root.SyntaxTree.GetLocation( refactoringContext.Span );
            
                var quickActionContext = this.contextFactory.Create(hierarchy, refactoringContext.Document, semanticModel, root, unitResolver);
                // A null context means the factory could not build one for this document, and no
                // refactorings are offered.
                if (quickActionContext != null)
                {
                    foreach ( var action in this.quickActionProvider.GetActionInstancesViewModel(quickActionContext, refactoringContext.CancellationToken) )
                    {
                        // PsCodeAction is already a CodeAction and is registered as it is. When
                        // ShowDiagnostics is on it is not registered here at all.
                        var postSharpCodeAction = action.Action as PsCodeAction;

                        if (postSharpCodeAction != null)
                        {
                            // user settings - Display Postsharp diagnostics on/off
                            if ( !this.optionsService.Value.EditorOptions.ShowDiagnostics )
                            {
                                // if is not Custom Attribute just register it because other refactoring will show only from diagnostic
                                refactoringContext.RegisterRefactoring(postSharpCodeAction);
                            }
                        }
                        else
                        {
                            // Every other action is wrapped together with the node found above,
                            // which becomes the target of the previewed attribute.
                            refactoringContext.RegisterRefactoring(new CodeActionWrapper(action, refactoringContext.Document, node));
                        }
                    }
                }
            }
        }
    }
}
