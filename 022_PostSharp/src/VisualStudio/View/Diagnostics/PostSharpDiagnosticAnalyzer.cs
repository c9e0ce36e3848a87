/*
 * Reports Roslyn diagnostics in the Visual Studio editor for those quick-action rules that are
 * also diagnostics. At construction, each such rule becomes a descriptor and is indexed under the
 * Roslyn symbol kinds its multicast targets map to. For each semantic model, the gate method
 * checks services and editor options. The core method then confirms the file is rooted, belongs to
 * the Visual Studio workspace, is in a project with PostSharp installed and is not generated. A
 * syntax walker resolves a symbol for each node and runs AnalyzeSymbolAsync, which adds eligible
 * diagnostics to a shared list that is reported after the walk, with one evaluation cache per
 * file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.View.Diagnostics
{
    [DiagnosticAnalyzer( LanguageNames.CSharp, LanguageNames.VisualBasic )]
    [Immutable]
    public class PostSharpDiagnosticAnalyzer : DiagnosticAnalyzer
    {
        /// <summary>
        /// Decides, for a built context and a rule, whether that rule's diagnostic applies;
        /// consulted once per rule per symbol in AnalyzeSymbolAsync.
        /// </summary>
        [Reference]
        private RoslynQuickActionFilterEvaluator FilterEvaluator { get; set; }

        /// <summary>
        /// Read through Value only after AnalyzeSemanticModel has checked IsAvailable.
        /// </summary>
        private AsyncRef<RoslynContextFactory> ContextFactory { get; set; }

        /// <summary>
        /// Compared with the workspace carried by the analyzer options to limit analysis to this
        /// workspace, and searched by FindProject for the matching project.
        /// </summary>
        private AsyncRef<VisualStudioWorkspace> RoslynWorkspace { get; set; }

        /// <summary>
        /// Supplies the document context (related projects, solution, language); when its Solution
        /// is null, analysis of the file stops.
        /// </summary>
        private IPostSharpWorkspace PostSharpWorkspace { get; set; }

        /// <summary>
        /// Its ShowDiagnostics flag switches the whole analyzer off without unregistering it.
        /// </summary>
        private AsyncRef<IEditorOptions> EditorOptions { get; set; }

        [Reference]
        private IReadOnlyList<IQuickActionRule> QuickActionRules { get; set; }

        /// <summary>
        /// Descriptor per diagnostic rule, built once in the constructor; the indexer lookup in
        /// AnalyzeSymbolAsync relies on every rule in diagnosticsBySymbolKind having an entry here,
        /// which holds because both are filled in the same loop iteration.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private AdvisableDictionary<IQuickActionDiagnostic, DiagnosticDescriptor> diagnosticDescriptors { get; set; } = new AdvisableDictionary<IQuickActionDiagnostic, DiagnosticDescriptor>();

        /// <summary>
        /// Index from symbol kind to the rules that target it; a rule appears once in each kind's
        /// list its targets map to, and kinds with no rules have no entry.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private AdvisableDictionary<SymbolKind, List<IQuickActionDiagnostic>> diagnosticsBySymbolKind { get; set; } = new AdvisableDictionary<SymbolKind, List<IQuickActionDiagnostic>>();

        /// <summary>
        /// Descriptors of all diagnostic rules, ordered by Id.
        /// </summary>
        [Reference]
        public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics { get; }

        public PostSharpDiagnosticAnalyzer()
        {
            foreach ( var rule in this.QuickActionRules )
            {
                // Rules that do not implement IQuickActionDiagnostic produce no diagnostics and
                // are not indexed.
                if ( rule is IQuickActionDiagnostic diagnostic )
                {
                    // Category is "PostSharp" and the final true makes the diagnostic enabled by
                    // default.
                    this.diagnosticDescriptors.Add(
                        diagnostic,
                        new DiagnosticDescriptor(
                            diagnostic.Id,
                            diagnostic.Title,
                            diagnostic.MessageFormat,
                            "PostSharp",
                            ConvertSeverity( diagnostic.Severity ),
                            true ) );

                    // For example, targets Method | Property add this rule to both the Method and
                    // the Property lists.
                    DecomposeMulticastTarget(
                        diagnostic.AcceptableTargets,
                        symbolKind =>
                        {
                            // Lists are created lazily, so only kinds some rule targets get an
                            // entry.
                            if ( !this.diagnosticsBySymbolKind.TryGetValue( symbolKind, out var list ) )
                            {
                                list = new List<IQuickActionDiagnostic>();
                                this.diagnosticsBySymbolKind.Add( symbolKind, list );
                            }

                            list.Add( diagnostic );
                        } );

                    // Rebuilt from every descriptor collected so far and sorted by Id, so the
                    // final value covers all diagnostic rules.
                    this.SupportedDiagnostics = ImmutableArray.Create( this.diagnosticDescriptors.Values.OrderBy( d => d.Id ).ToArray() );
                }
            }
        }

        /// <summary>
        /// Evaluates the rules indexed under the symbol's kind and appends matches to the shared
        /// Diagnostics list instead of reporting them; the caller reports after the walk. Returning
        /// ValueTask lets the walker skip blocking when the work finishes synchronously.
        /// </summary>
        private async ValueTask AnalyzeSymbolAsync(
            ISymbol symbol,
            SyntaxNode syntaxNode,
            SemanticModelContext semanticModelContext,
            CancellationToken cancellationToken,
            QuickActionEvaluationCache cache )
        {
            try
            {
                // Symbol kinds no rule targets end here, before any document or context work.
                if ( !this.diagnosticsBySymbolKind.TryGetValue( symbol.Kind, out var rulesForSymbol ) )
                {
                    return;
                }

                var document = semanticModelContext.Project.GetDocument( syntaxNode.SyntaxTree );

                if ( document == null )
                {
                    return;
                }

                // One context is built per symbol and shared by all its rules; the per-file cache
                // lets evaluations for different nodes reuse results.
                var context = this.ContextFactory.Value.CreateContext(
                    symbol,
                    syntaxNode,
                    semanticModelContext.SemanticModel,
                    document,
                    semanticModelContext.Projects,
                    semanticModelContext.Solution,
                    semanticModelContext.Language,
                    cache );

                // Without a context no rule can be evaluated for this node.
                if ( context == null )
                {
                    return;
                }

                foreach ( var diagnostic in rulesForSymbol )
                {
                    if ( await this.FilterEvaluator.IsEligibleAsync( context, diagnostic, cancellationToken ) )
                    {
                        // The diagnostic is placed on the node's identifier rather than on the
                        // whole declaration.
                        var location = semanticModelContext.LanguageAdapter.GetIdentifierLocation( syntaxNode );

                        if ( location != null )
                        {
                            // The rule supplies the arguments that fill its MessageFormat for this
                            // context.
                            var roslynDiagnostic = Diagnostic.Create(
                                this.diagnosticDescriptors[diagnostic],
                                location,
                                diagnostic.GetMessageArguments( context ) );

                            semanticModelContext.Diagnostics.Add( roslynDiagnostic );
                        }
                        else
                        {
                            // An eligible rule without an identifier location yields no
                            // diagnostic, only a trace.
                            TraceUtility.TraceInformation( "{0} node is eligible for {1} but location was not found.", syntaxNode.ToString(), diagnostic.GetType().FullName );
                        }
                    }
                }
            }
            catch ( TransientCodeModelException e )
            {
                // The exception is traced and swallowed, so the remaining rules for this symbol
                // are skipped but the walker moves on to the next node.
                TraceUtility.TraceError( e.ToString() );
            }
        }

        /// <summary>
        /// Info and ImportantInfo map to Info, Warning to Warning, Error and Fatal to Error; any
        /// other value becomes Hidden.
        /// </summary>
        private static DiagnosticSeverity ConvertSeverity( SeverityType severityType )
        {
            switch ( severityType )
            {
                case SeverityType.Info:
                case SeverityType.ImportantInfo:
                    return DiagnosticSeverity.Info;
                case SeverityType.Warning:
                    return DiagnosticSeverity.Warning;
                case SeverityType.Error:
                case SeverityType.Fatal:
                    return DiagnosticSeverity.Error;

                default:
                    return DiagnosticSeverity.Hidden;
            }
        }

        /// <summary>
        /// Calls the action once per symbol kind that has at least one matching flag, at most six
        /// times in a fixed order. For example, InstanceConstructor | StaticConstructor gives a
        /// single Method call, and flags with none of these bits give no call, leaving the rule
        /// unreachable.
        /// </summary>
        private static void DecomposeMulticastTarget( MulticastTargets flags, Action<SymbolKind> action )
        {
            if ( (flags & MulticastTargets.AnyType) != 0 )
            {
                action( SymbolKind.NamedType );
            }

            if ( (flags & (MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor)) != 0 )
            {
                action( SymbolKind.Method );
            }

            if ( (flags & MulticastTargets.Event) != 0 )
            {
                action( SymbolKind.Event );
            }

            if ( (flags & MulticastTargets.Field) != 0 )
            {
                action( SymbolKind.Field );
            }

            if ( (flags & MulticastTargets.Parameter) != 0 )
            {
                action( SymbolKind.Parameter );
            }

            if ( (flags & MulticastTargets.Property) != 0 )
            {
                action( SymbolKind.Property );
            }
        }

        public override void Initialize( AnalysisContext context )
        {
            // All work is per semantic model, i.e. once per analyzed file.
            context.RegisterSemanticModelAction( this.AnalyzeSemanticModel );
        }

        private void AnalyzeSemanticModel( SemanticModelAnalysisContext analysisContext )
        {
            // Services behind AsyncRef may not be ready yet; the file is skipped rather than
            // waiting for them.
            if ( !this.EditorOptions.IsAvailable || !this.RoslynWorkspace.IsAvailable || !this.ContextFactory.IsAvailable )
            {
                TraceUtility.TraceInformation( "Skipping semantic analysis because one of the required services is not initialized yet." );

                return;
            }

            if ( !this.EditorOptions.Value.ShowDiagnostics )
            {
                return;
            }

            try
            {
                this.AnalyzeSemanticModelCore( analysisContext );
            }
            catch ( COMException e )
            {
                // Only this single HRESULT, the one named in the trace, is ignored; every other
                // COM error propagates.
                if ( e.HResult == unchecked( (int) 0x80010100 ) )
                {
                    TraceUtility.TraceInformation( "Semantic analysis failed. Exception from HRESULT: 0x80010100 (RPC_E_SYS_CALL_FAILED) ignored." );
                }
                else
                {
                    throw;
                }
            }
            catch ( Exception )
            {
                // Other failures are traced and rethrown to the analyzer host.
                TraceUtility.TraceWarning( "Semantic analysis failed" );

                throw;
            }
        }

        private void AnalyzeSemanticModelCore( SemanticModelAnalysisContext analysisContext )
        {
            // Trees without a file path produce nothing.
            var filePath = analysisContext.SemanticModel?.SyntaxTree?.FilePath;

            if ( filePath == null )
            {
                return;
            }

            // The cache's label includes the file path; disposing it at the end of the using also
            // covers every early return below.
            using ( var cache = new QuickActionEvaluationCache( $"diagnostic AnalyzeSemanticModel for {filePath}" ) )
            {
                // analysisContext.Options represents AnalyzerOptions in the public Roslyn API
                // or the internal AnalyzerOptions in the internal APIs, so we retrieve the
                // workspace using dynamic invocation.
                var workspace = analysisContext.Options?.GetType().GetProperty( "Workspace" )?.GetValue( analysisContext.Options ) as Workspace;

                if ( workspace == null )
                {
                    // Falls back to Options.Services.Workspace when Options has no Workspace
                    // property or it yields no Workspace.
                    var services = analysisContext.Options?.GetType().GetProperty( "Services" )?.GetValue( analysisContext.Options );
                    workspace = services?.GetType().GetProperty( "Workspace" )?.GetValue( services ) as Workspace;
                }

                // Process only rooted files that belong to the Visual Studio workspace.
                if ( !Path.IsPathRooted( filePath ) || workspace != this.RoslynWorkspace.Value )
                {
                    return;
                }

                // Find the corresponding Roslyn project.
                var project = this.FindProject( analysisContext );

                // Null when no project in the current solution has the compilation's assembly
                // name.
                if ( project == null )
                {
                    return;
                }

                // Make sure PostSharp is installed.
                if ( !project.IsPostSharpInstalled() )
                {
                    TraceUtility.TraceInformation( "Skipping diagnostic analysis, PostSharp is not installed in project {0}", project.Name );

                    return;
                }

                // The adapter is chosen by the semantic model's language and is later used for
                // generated-file checks, symbol lookup and identifier locations.
                var languageAdapter = RoslynLanguageService.GetLanguageAdapter( analysisContext.SemanticModel.Language );

                // Do not process generated files.
                if ( languageAdapter.IsGeneratedFile( filePath ) )
                {
                    return;
                }

                var document = project.GetDocument( analysisContext.SemanticModel.SyntaxTree );

                if ( document == null )
                {
                    TraceUtility.TraceInformation( "Cannot retrieve document." );

                    return;
                }

                // Supplies the related projects, solution and language copied into
                // SemanticModelContext.
                var documentContext = this.PostSharpWorkspace.Solution?.GetRoslynDocumentContext( document );

                if ( documentContext == null )
                {
                    TraceUtility.TraceInformation( "Cannot retrieve RoslynDocumentContext." );

                    return;
                }

                // Shared by reference through SemanticModelContext; AnalyzeSymbolAsync fills it
                // during the walk.
                var diagnostics = new List<Diagnostic>();

                var semanticModelContext = SemanticModelContext.Create( analysisContext.SemanticModel, project, languageAdapter, diagnostics, documentContext );

                if ( semanticModelContext == null )
                {
                    TraceUtility.TraceInformation( "Cannot create SemanticModelContext." );

                    return;
                }

                // The walk starts at the tree root and passes the analysis cancellation token to
                // symbol lookup and rule evaluation.
                new MySyntaxWalker( this, semanticModelContext, analysisContext.CancellationToken, cache ).Visit( analysisContext.SemanticModel.SyntaxTree.GetRoot( analysisContext.CancellationToken ) );

                // Reported only after the walk has finished, so every symbol's analysis has
                // completed first.
                foreach ( var diagnostic in diagnostics )
                {
                    analysisContext.ReportDiagnostic( diagnostic );
                }
            }
        }

        /// <summary>
        /// Returns the first project in enumeration order whose AssemblyName equals the
        /// compilation's, so projects sharing an assembly name resolve to whichever comes first;
        /// null if none match or there is no current solution.
        /// </summary>
        private Project FindProject( SemanticModelAnalysisContext analysisContext )
        {
            if ( this.RoslynWorkspace.Value.CurrentSolution != null )
            {
                foreach ( var nextProject in this.RoslynWorkspace.Value.CurrentSolution.Projects )
                {
                    if ( nextProject.AssemblyName == analysisContext.SemanticModel.Compilation.AssemblyName )
                    {
                        return nextProject;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Bundles the per-file inputs that AnalyzeSymbolAsync needs; Diagnostics is the caller's
        /// own list held by reference, so additions made during the walk are seen by
        /// AnalyzeSemanticModelCore.
        /// </summary>
        [Immutable]
        private class SemanticModelContext
        {
            protected SemanticModelContext(
                SemanticModel semanticModel,
                Project project,
                IList<Diagnostic> diagnostics,
                RoslynLanguageAdapter languageAdapter,
                ImmutableList<PsProjectInfo> projects,
                PsSolutionInfo solution,
                string language )
            {
                this.SemanticModel = semanticModel;
                this.Project = project;
                this.Diagnostics = diagnostics;
                this.LanguageAdapter = languageAdapter;
                this.Projects = projects;
                this.Solution = solution;
                this.Language = language;
            }

            public SemanticModel SemanticModel { get; }

            public Project Project { get; }

            [Reference]
            public IList<Diagnostic> Diagnostics { get; }

            public RoslynLanguageAdapter LanguageAdapter { get; }

            [Reference]
            public ImmutableList<PsProjectInfo> Projects { get; }

            public PsSolutionInfo Solution { get; }

            public string Language { get; }

            /// <summary>
            /// Takes Projects, Solution and Language from the document context; note that its
            /// parameter order for languageAdapter and diagnostics differs from the constructor's.
            /// </summary>
            public static SemanticModelContext Create(
                SemanticModel semanticModel,
                Project project,
                RoslynLanguageAdapter languageAdapter,
                List<Diagnostic> diagnostics,
                RoslynDocumentInfo documentContext )
                => new SemanticModelContext(
                    semanticModel,
                    project,
                    diagnostics,
                    languageAdapter,
                    documentContext.RelatedProjects,
                    documentContext.Solution,
                    documentContext.Language );
        }

        /// <summary>
        /// Walks nodes only, not tokens or trivia, because of SyntaxWalkerDepth.Node, and holds the
        /// parent, context, token and cache for the walk of one file.
        /// </summary>
        [ThreadAffine]
        private class MySyntaxWalker : SyntaxWalker
        {
            private readonly CancellationToken cancellationToken;
            [Reference]
            private readonly PostSharpDiagnosticAnalyzer parent;
            [Reference]
            private readonly QuickActionEvaluationCache quickActionCache;
            [Reference]
            private readonly SemanticModelContext semanticModelContext;

            public MySyntaxWalker(
                PostSharpDiagnosticAnalyzer parent,
                SemanticModelContext semanticModelContext,
                CancellationToken cancellationToken,
                QuickActionEvaluationCache cache )
                : base( SyntaxWalkerDepth.Node )
            {
                this.parent = parent;
                this.semanticModelContext = semanticModelContext;
                this.cancellationToken = cancellationToken;
                this.quickActionCache = cache;
            }

            /// <summary>
            /// Each node is analyzed before its children, since base.Visit runs after the symbol's
            /// analysis.
            /// </summary>
            public override void Visit( SyntaxNode node )
            {
                if ( node == null )
                {
                    return;
                }

                // Nodes that resolve to no symbol are not analyzed, but their children are still
                // visited.
                var symbol = this.semanticModelContext.LanguageAdapter.ToSymbol( node, this.semanticModelContext.SemanticModel, false, this.cancellationToken );

                if ( symbol != null )
                {
                    var analysisTask = this.parent.AnalyzeSymbolAsync(
                        symbol,
                        node,
                        this.semanticModelContext,
                        this.cancellationToken,
                        this.quickActionCache );

                    // Visit is synchronous, so an unfinished analysis is awaited through
                    // JoinableTaskFactory.Run, which blocks until it ends; this keeps all
                    // diagnostics in the list before they are reported.
                    if ( !analysisTask.IsCompletedSuccessfully )
                    {
                        ThreadHelper.JoinableTaskFactory.Run( async () => await analysisTask );
                    }
                }

                // Continues into the child nodes.
                base.Visit( node );
            }
        }
    }
}
