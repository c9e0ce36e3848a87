/*
 * Registers quick fixes for the diagnostic ids in DiagnosticIds.All, backed by the quick-action
 * rules that are also diagnostics. For each request it resolves the declaration and symbol at the
 * diagnostic span and builds one RoslynContext, shared with every quick action of every matching
 * diagnostic. Each action yields an instance, and only code-rewriter instances become code fixes.
 * Applying a fix hands its enhancer to the language service, which returns the transformed
 * solution.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.View.Diagnostics
{
    [Immutable]
    [ExportCodeFixProvider( "PostSharp", "C#", "Visual Basic" )]
    internal class PostSharpCodeFixProvider : CodeFixProvider
    {
        /// <summary>
        /// Rules that may also be diagnostics; only those implementing IQuickActionDiagnostic are
        /// indexed for lookup.
        /// </summary>
        [Reference]
        private IReadOnlyList<IQuickActionRule> rules;

        private AsyncRef<RoslynContextFactory> contextFactory;

        private AsyncRef<ILanguageService> languageService;

        private AsyncRef<IEditorOptions> editorOptions;

        /// <summary>
        /// Maps a diagnostic id to the rule whose actions can fix it; built once in the
        /// constructor.
        /// </summary>
        [Child]
        private readonly AdvisableDictionary<string, IQuickActionDiagnostic> diagnosticsById;

        public PostSharpCodeFixProvider()
        {
            this.diagnosticsById = new AdvisableDictionary<string, IQuickActionDiagnostic>();

            // Rules that are not diagnostics are skipped, so they never yield code fixes here.
            foreach ( var rule in this.rules )
            {
                if ( rule is IQuickActionDiagnostic diagnostic )
                {
                    this.diagnosticsById.Add( diagnostic.Id, diagnostic );
                }
            }
        }

        public override ImmutableArray<string> FixableDiagnosticIds
            => DiagnosticIds.All;

        /// <summary>
        /// Returning null offers no fix-all, so each fix applies to one occurrence only.
        /// </summary>
        public override FixAllProvider GetFixAllProvider() => null;

        public override async Task RegisterCodeFixesAsync( CodeFixContext codeFixContext )
        {
            // Nothing is registered unless the three asynchronous services have resolved and the
            // editor option to show diagnostics is on.
            if ( this.editorOptions.IsAvailable && this.contextFactory.IsAvailable &&
                 this.languageService.IsAvailable && this.editorOptions.Value.ShowDiagnostics )
            {
                var root = await codeFixContext.Document.GetSyntaxRootAsync( codeFixContext.CancellationToken );
                var semanticModel = await codeFixContext.Document.GetSemanticModelAsync( codeFixContext.CancellationToken );
                // FindNode returns the smallest node covering the span; the adapter then walks
                // from it to its declaration.
                var node = root.FindNode( codeFixContext.Span );

                if ( node != null )
                {
                    var adapter = RoslynLanguageService.GetLanguageAdapter( node );
                    RoslynContext context = null;

                    // One cache covers every action evaluated in this call, so repeated
                    // evaluations can reuse results.
                    var cache = new QuickActionEvaluationCache( "RegisterCodeFixesAsync" );

                    foreach ( var diagnostic in codeFixContext.Diagnostics )
                    {
                        if ( this.diagnosticsById.TryGetValue( diagnostic.Id, out var diagnosticRule ) )
                        {
                            foreach ( var quickAction in diagnosticRule.Actions )
                            {
                                // The context is built lazily, only once an action needs it, so
                                // diagnostics without a matching rule cost no semantic work.
                                if ( context == null )
                                {
                                    var declaration = adapter.GetDeclaringNode( node );
                                    if ( declaration == null )
                                    {
                                        // With no declaration or symbol, the whole method ends,
                                        // leaving all later diagnostics without fixes.
                                        return;
                                    }

                                    var symbol = adapter.ToSymbol( declaration, semanticModel );
                                    if ( symbol == null )
                                    {
                                        return;
                                    }

                                    context = this.contextFactory.Value.CreateContext(
                                        symbol, declaration, semanticModel, codeFixContext.Document, cache );
                                    if ( context == null )
                                    {
                                        // A null context skips only this action; the next action
                                        // tries again to create it, since context is still null.
                                        continue;
                                    }
                                }

                                var instance = await quickAction.CreateInstanceAsync( context, codeFixContext.CancellationToken );

                                // Instances of any other type are dropped silently.
                                if ( instance is CodeRewriterQuickActionInstance codeRewriterAction )
                                {
                                    codeFixContext.RegisterCodeFix(
                                        new CodeRewriterCodeAction( codeRewriterAction.CodeEnhancer,
                                            (RoslynLanguageService) this.languageService.Value ), diagnostic );
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Wraps one code enhancer as a Roslyn code action whose title and equivalence key both
        /// come from the enhancer.
        /// </summary>
        [Immutable]
        internal class CodeRewriterCodeAction : CodeAction
        {
            [Reference]
            private readonly ICodeEnhancer enhancer;

            [Reference]
            private readonly RoslynLanguageService languageService;

            public CodeRewriterCodeAction( ICodeEnhancer enhancer, RoslynLanguageService languageService )
            {
                this.enhancer = enhancer;
                this.languageService = languageService;
            }

            public override string Title => this.enhancer.Title;

            /// <summary>
            /// Runs the language-service transformation with this enhancer as the only entry,
            /// returning the changed solution as a Task.
            /// </summary>
            protected override Task<Solution> GetChangedSolutionAsync( CancellationToken cancellationToken )
                => this.languageService.TransformSolutionAsync( new[] {this.enhancer}, cancellationToken ).AsTask();

            /// <summary>
            /// Fixes with equal keys are treated by Roslyn as the same kind of fix.
            /// </summary>
            public override string EquivalenceKey => this.enhancer.EquivalenceKey;
        }
    }
}
