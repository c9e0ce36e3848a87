/*
 * Reports PostSharp quick-action rules as Roslyn diagnostics in C# and Visual Basic code. The
 * constructor turns each rule that is also an IQuickActionDiagnostic into a DiagnosticDescriptor
 * and indexes it by the Roslyn symbol kinds it can target. For each semantic model,
 * AnalyzeSemanticModel checks the required services and the editor option, and
 * AnalyzeSemanticModelCore then filters out unsuitable files and projects and builds a frozen
 * SemanticModelContext. MySyntaxWalker visits every syntax node, resolves it to a symbol and calls
 * AnalyzeSymbolAsync, which adds diagnostics to a list owned by the context. The list is reported
 * to Roslyn only after the whole tree has been walked.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.View.Diagnostics
{
    /// <summary>
    /// Analyzer that listens to the Roslyn semantic model and produces diagnostics out of it.
    /// </summary>
    [Immutable]
    [DiagnosticAnalyzer( LanguageNames.CSharp, LanguageNames.VisualBasic )]
    public partial class PostSharpDiagnosticAnalyzer : DiagnosticAnalyzer
    {
        /// <summary>
        /// Decides whether a given diagnostic rule applies to a given quick-action context; awaited
        /// once per candidate rule and symbol.
        /// </summary>
        [Reference] private RoslynQuickActionFilterEvaluator filterEvaluator;
        /// <summary>
        /// The AsyncRef fields may not be ready yet; their Value is read only after
        /// AnalyzeSemanticModel has checked IsAvailable on all three.
        /// </summary>
        private AsyncRef<RoslynContextFactory> contextFactory;
        private AsyncRef<Microsoft.VisualStudio.LanguageServices.VisualStudioWorkspace> workspace;
        private AsyncRef<IEditorOptions> editorOptions;
        /// <summary>
        /// Read in the constructor right after ImportServices, so it must already be set when that
        /// call returns.
        /// </summary>
        [Reference] private IReadOnlyList<IQuickActionRule> quickActionRules;
        /// <summary>
        /// Maps each diagnostic rule to its descriptor; AnalyzeSymbolAsync looks descriptors up
        /// here when it creates Diagnostic instances.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )] private readonly AdvisableDictionary<IQuickActionDiagnostic, DiagnosticDescriptor> diagnosticDescriptors = new AdvisableDictionary<IQuickActionDiagnostic, DiagnosticDescriptor>();
        /// <summary>
        /// Index from symbol kind to candidate rules, so a symbol is tested only against rules that
        /// can target its kind; kinds with no rules have no entry.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )] private readonly AdvisableDictionary<SymbolKind, List<IQuickActionDiagnostic>> diagnosticsBySymbolKind = new AdvisableDictionary<SymbolKind, List<IQuickActionDiagnostic>>();

        /// <summary>
        /// Assigned in the constructor as all registered descriptors sorted by Id.
        /// </summary>
        [Reference] public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics { get; }

        public PostSharpDiagnosticAnalyzer()
        {
            // Must run first because the loop below reads quickActionRules.
            this.ImportServices();

            foreach ( var rule in this.quickActionRules )
            {
                // Rules that do not implement IQuickActionDiagnostic are skipped and produce no
                // descriptor.
                if ( rule is IQuickActionDiagnostic diagnostic )
                {
                    // The category is always "PostSharp" and every descriptor is enabled by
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

                    // Adds the diagnostic to one list per matching symbol kind; for example, a
                    // rule targeting Method and Property ends up in both the Method list and the
                    // Property list.
                    DecomposeMulticastTarget(
                        diagnostic.AcceptableTargets,
                        symbolKind =>
                        {
                            if ( !this.diagnosticsBySymbolKind.TryGetValue( symbolKind, out var list ) )
                            {
                                list = new List<IQuickActionDiagnostic>();
                                this.diagnosticsBySymbolKind.Add( symbolKind, list );
                            }

                            list.Add( diagnostic );
                        } );

                    // Rebuilt after each diagnostic is added, so once the loop ends it holds every
                    // descriptor, ordered by Id.
                    this.SupportedDiagnostics = ImmutableArray.Create( this.diagnosticDescriptors.Values.OrderBy( descriptor => descriptor.Id ).ToArray() );
                }
            }
        }

        private async ValueTask AnalyzeSymbolAsync(
            ISymbol symbol,
            SyntaxNode syntaxNode,
            SemanticModelContext semanticModelContext,
            CancellationToken cancellationToken,
            QuickActionEvaluationCache cache)
        {
            try
            {
                // A symbol whose kind no rule targets exits here, before any document or context
                // is built.
                if ( !this.diagnosticsBySymbolKind.TryGetValue( symbol.Kind, out var rules ) )
                {
                    return;
                }

                // Create the context.
                var document = semanticModelContext.Project.GetDocument( syntaxNode.SyntaxTree );

                // The syntax tree may not belong to the project, in which case no rule is
                // evaluated for this symbol.
                if ( document == null )
                {
                    return;
                }

                // Creation can yield null; every rule for this symbol is then skipped.
                var context = this.contextFactory.Value.CreateContext(
                    symbol,
                    syntaxNode,
                    semanticModelContext.SemanticModel,
                    document,
                    semanticModelContext.ProjectInfo,
                    cache );

                if ( context == null )
                {
                    return;
                }

                // Evaluate all rules.
                foreach ( var diagnostic in rules )
                {
                    // The same context and the same evaluation cache are shared by all rules
                    // tested for this symbol.
                    if ( await this.filterEvaluator.IsEligibleAsync( context, diagnostic, cancellationToken ) )
                    {
                        // The diagnostic is placed on the identifier rather than on the whole
                        // node; a node without an identifier location is traced and reported
                        // nowhere.
                        var identifierLocation = semanticModelContext.LanguageAdapter.GetIdentifierLocation( syntaxNode );

                        if ( identifierLocation == null )
                        {
                            TraceUtility.TraceInformation(
                                "{0} node is eligible for {1} but location was not found.", syntaxNode, diagnostic.GetType().FullName );
                        }
                        else
                        {
                            // Message arguments come from the rule itself, evaluated against the
                            // same context that passed the eligibility check.
                            var diagnosticInstance = Diagnostic.Create(
                                this.diagnosticDescriptors[diagnostic],
                                identifierLocation,
                                diagnostic.GetMessageArguments( context ) );

                            // Added to the shared list only; Roslyn receives it when
                            // AnalyzeSemanticModelCore reports the list after the walk.
                            semanticModelContext.Diagnostics.Add( diagnosticInstance );
                        }
                    }
                }
            }
            catch ( TransientCodeModelException e )
            {
                TraceUtility.TraceError( e.ToString() );
            }
        }

        /// <summary>
        /// Fatal and Error both map to Error, Info and ImportantInfo both map to Info, and any
        /// other value becomes Hidden.
        /// </summary>
        private static DiagnosticSeverity ConvertSeverity( SeverityType severityType )
        {
            switch ( severityType )
            {
                case SeverityType.Fatal:
                case SeverityType.Error:
                    return DiagnosticSeverity.Error;

                case SeverityType.Warning:
                    return DiagnosticSeverity.Warning;

                case SeverityType.Info:
                case SeverityType.ImportantInfo:
                    return DiagnosticSeverity.Info;

                default:
                    return DiagnosticSeverity.Hidden;
            }
        }

        /// <summary>
        /// Calls the action at most once per symbol kind, even when several flags map to that kind.
        /// </summary>
        private static void DecomposeMulticastTarget( MulticastTargets flags, Action<SymbolKind> action )
        {
            // AnyType is tested as a mask, so any type-related flag selects NamedType.
            if ( (flags & MulticastTargets.AnyType) != 0 )
            {
                action( SymbolKind.NamedType );
            }

            // Roslyn represents constructors as method symbols, so instance and static
            // constructors are folded into Method; flags Method|StaticConstructor still produce
            // only one Method call.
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
            // Registers for whole-model analysis rather than per-symbol actions, so this analyzer
            // walks the syntax tree itself.
            context.RegisterSemanticModelAction( this.AnalyzeSemanticModel );
        }

        private void AnalyzeSemanticModel( SemanticModelAnalysisContext analysisContext )
        {
            // Until all three services are available the pass is skipped entirely and no
            // diagnostics are reported for this model.
            if ( !this.editorOptions.IsAvailable || !this.workspace.IsAvailable || !this.contextFactory.IsAvailable )
            {
                TraceUtility.TraceInformation( "Skipping semantic analysis because one of the required services is not initialized yet." );

                return;
            }
            
            // When the editor option is off, nothing is analyzed.
            if ( this.editorOptions.Value!.ShowDiagnostics )
            {
                try
                {
                    this.AnalyzeSemanticModelCore( analysisContext );
                }
                catch ( COMException comException )
                {
                    // Only this specific COM failure is treated as ignorable; any other
                    // COMException is rethrown.
                    if ( comException.HResult == unchecked( (int) 0x80010100 ) )
                    {
                        TraceUtility.TraceInformation(
                            "Semantic analysis failed. Exception from HRESULT: 0x80010100 (RPC_E_SYS_CALL_FAILED) ignored." );
                    }
                    else
                    {
                        throw;
                    }
                }
                catch ( Exception )
                {
                    TraceUtility.TraceWarning( "Semantic analysis failed" );

                    throw;
                }
            }
        }

        private void AnalyzeSemanticModelCore( SemanticModelAnalysisContext analysisContext )
        {
            var filePath = analysisContext.SemanticModel?.SyntaxTree?.FilePath;

            if ( filePath == null )
            {
                // We don't have enough knowledge to add a diagnostic analysis.
                return;
            }
            
            // A single cache is shared by every symbol in this file and disposed once the walk and
            // reporting finish.
            using ( var cache = new QuickActionEvaluationCache( $"diagnostic AnalyzeSemanticModel for {filePath}" ) )
            {
                // The workspace is read by reflection from a property named Workspace on the
                // options object, with a fallback to Services.Workspace; either may be absent,
                // which leaves the value null.
                var analysisContextWorkspace = analysisContext.Options?.GetType().GetProperty( "Workspace" )?.GetValue( analysisContext.Options ) as Workspace;

                if ( analysisContextWorkspace == null )
                {
                    var servicesProperty = analysisContext.Options?.GetType().GetProperty( "Services" )?.GetValue( analysisContext.Options );
                    analysisContextWorkspace = servicesProperty?.GetType().GetProperty( "Workspace" )?.GetValue( servicesProperty ) as Workspace;
                }
                
                // Relative paths and analyses run under any workspace other than the Visual Studio
                // one are ignored, including the case where no workspace could be found.
                if ( !Path.IsPathRooted( filePath ) || analysisContextWorkspace != this.workspace.Value )
                {
                    return;
                }

                // The project is matched by assembly name in the current solution, not by the
                // options object.
                var project = this.FindProject( analysisContext );

                if ( project == null )
                {
                    return;
                }

                if ( !project.IsPostSharpInstalled() )
                {
                    TraceUtility.TraceInformation( "Skipping diagnostic analysis, PostSharp is not installed in project {0}", project.Name );

                    return;
                }

                var adapter = RoslynLanguageService.GetLanguageAdapter( analysisContext.SemanticModel.Language );
                
                // Generated files, as recognised by the language adapter, never receive
                // diagnostics.
                if ( adapter.IsGeneratedFile( filePath ) )
                {
                    return;
                }

                var document = project.GetDocument( analysisContext.SemanticModel.SyntaxTree );

                if ( document == null )
                {
                    TraceUtility.TraceInformation( "Cannot retrieve document." );

                    return;
                }

                // The walker appends to this list through the context, and the list is read only
                // after the walk completes.
                var diagnostics = new List<Diagnostic>();
                var semanticModelContext = SemanticModelContext.Create( analysisContext.SemanticModel, project, adapter, diagnostics, document, this.contextFactory.Value );

                if ( semanticModelContext == null )
                {
                    TraceUtility.TraceInformation( "Cannot create SemanticModelContext." );

                    return;
                }

                // Diagnose.
                var walker = new MySyntaxWalker( this, semanticModelContext, analysisContext.CancellationToken, cache );
                // The walk starts at the root, so every node of the tree is visited in document
                // order.
                walker.Visit( analysisContext.SemanticModel.SyntaxTree.GetRoot( analysisContext.CancellationToken ) );

                foreach ( var diagnostic in diagnostics )
                {
                    analysisContext.ReportDiagnostic( diagnostic );
                }
            }
        }

        /// <summary>
        /// Returns the first project whose assembly name equals the compilation's, or null when
        /// there is no solution or no match.
        /// </summary>
        private Project FindProject( SemanticModelAnalysisContext analysisContext )
        {
            if ( this.workspace.Value!.CurrentSolution != null )
            {
                foreach ( var project in this.workspace.Value.CurrentSolution.Projects )
                {
                    if ( project.AssemblyName == analysisContext.SemanticModel.Compilation.AssemblyName )
                    {
                        return project;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Bundles the per-model inputs that AnalyzeSymbolAsync needs; it is built and frozen by
        /// Create before the walk begins.
        /// </summary>
        [Freezable]
        private class SemanticModelContext
        {
            [Reference]
            public SemanticModel SemanticModel { get; private set; }

            [Reference]
            public Project Project { get; private set; }

            /// <summary>
            /// The list passed to Create is kept by reference, so additions are visible to the
            /// caller.
            /// </summary>
            [Reference]
            public IList<Diagnostic> Diagnostics { get; private set; }

            [Reference]
            public RoslynLanguageAdapter LanguageAdapter { get; private set; }

            [Reference]
            public PsProjectInfo ProjectInfo { get; private set; }

            /// <summary>
            /// Returns null when the document info or its project info cannot be obtained, and the
            /// caller then aborts the pass.
            /// </summary>
            public static SemanticModelContext Create(
                SemanticModel semanticModel,
                Project project,
                RoslynLanguageAdapter languageAdapter,
                List<Diagnostic> diagnostics,
                Document document,
                RoslynContextFactory roslynContextFactory )
            {
                var instance = new SemanticModelContext()
                {
                    SemanticModel = semanticModel,
                    Project = project,
                    LanguageAdapter = languageAdapter,
                    Diagnostics = diagnostics,
                };
                
                // Check eligibility.
                var documentInfo = roslynContextFactory.GetDocumentInfo( document );

                if ( documentInfo == null )
                {
                    TraceUtility.TraceInformation( "Cannot retrieve document info" );

                    return null;
                }

                // ProjectInfo is set before Freeze, because the instance is frozen once these
                // checks pass.
                instance.ProjectInfo = documentInfo.Project;

                if ( instance.ProjectInfo == null )
                {
                    TraceUtility.TraceInformation( "Project is null." );

                    return null;
                }

                ( (IFreezable) instance ).Freeze();

                return instance;
            }
        }

        /// <summary>
        /// Each instance is created and used for a single walk on the thread that runs
        /// AnalyzeSemanticModelCore.
        /// </summary>
        [ThreadAffine]
        private class MySyntaxWalker : SyntaxWalker
        {
            private readonly CancellationToken cancellationToken;
            [Reference] private readonly PostSharpDiagnosticAnalyzer parent;
            [Reference] private readonly QuickActionEvaluationCache quickActionCache;
            [Reference] private readonly SemanticModelContext semanticModelContext;

            public MySyntaxWalker(
                PostSharpDiagnosticAnalyzer parent,
                SemanticModelContext semanticModelContext,
                CancellationToken cancellationToken,
                QuickActionEvaluationCache cache )
            {
                this.parent = parent;
                this.semanticModelContext = semanticModelContext;
                this.cancellationToken = cancellationToken;
                this.quickActionCache = cache;
            }

            public override void Visit( SyntaxNode node )
            {
                // Returning on a null node prevents the recursion into base.Visit.
                if (node == null)
                {
                    return;
                }

                // Not every node maps to a symbol; nodes that map to nothing are still descended
                // into below.
                var symbol = this.semanticModelContext.LanguageAdapter.ToSymbol( node, this.semanticModelContext.SemanticModel, false, this.cancellationToken );

                if ( symbol != null )
                {
                    var analysisTask = this.parent.AnalyzeSymbolAsync( symbol, node, this.semanticModelContext, this.cancellationToken, this.quickActionCache );

                    // When the analysis finishes synchronously there is no blocking; otherwise the
                    // walk waits for it through the joinable task factory, so symbols are analyzed
                    // one at a time.
                    if ( !analysisTask.IsCompletedSuccessfully )
                    {
                        ThreadHelper.JoinableTaskFactory.Run( async () => await analysisTask );
                    }
                }

                // Recurses into child nodes after the current node has been analyzed, so parents
                // are analyzed before their members.
                base.Visit( node );
            }
        }
    }
}
