/*
 * Reports PostSharp quick-action diagnostics in Visual Studio as Roslyn diagnostics for C# and
 * Visual Basic. At construction the analyzer pulls its services from the Visual Studio composition
 * container, builds one descriptor per quick-action diagnostic, and indexes the diagnostics by the
 * symbol kinds they can target. For each semantic model it checks the file, workspace and project,
 * then walks every syntax node and maps it to a symbol. Each diagnostic whose filter accepts that
 * symbol is collected into a shared list. The list is reported to Roslyn and also handed to the
 * diagnostic hub.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.VisualBasic;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.Image;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Editor.Rendering.Text;
using PostSharp.VisualStudio.Services.Editor.Tagging.Text.Image;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.SinceVS140.Services;
using PostSharp.VisualStudio.SinceVS140.Services.Language;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.CodeAnalysis.CSharp;

namespace PostSharp.VisualStudio.SinceVS140.View.Diagnostics
{
    /// <summary>
    /// Analysis runs only when the package finished initializing and the editor option is on;
    /// otherwise the analyzer is inert and advertises no diagnostics.
    /// </summary>
    [DiagnosticAnalyzer( LanguageNames.CSharp, LanguageNames.VisualBasic )]
    [Immutable]
    public class PostSharpDiagnosticAnalyzer : DiagnosticAnalyzer
    {
        /// <summary>
        /// Maps each quick-action diagnostic to the Roslyn descriptor built for it in the
        /// constructor, so AnalyzeSymbol can look up any diagnostic found in
        /// diagnosticsBySymbolKind.
        /// </summary>
        private AdvisableDictionary<IQuickActionDiagnostic, DiagnosticDescriptor> diagnosticDescriptors = new AdvisableDictionary<IQuickActionDiagnostic, DiagnosticDescriptor>();
        /// <summary>
        /// Index from symbol kind to the diagnostics that may apply to it; one diagnostic can
        /// appear under several kinds when its targets span several of them.
        /// </summary>
        private AdvisableDictionary<SymbolKind, List<IQuickActionDiagnostic>> diagnosticsBySymbolKind = new AdvisableDictionary<SymbolKind, List<IQuickActionDiagnostic>>();
        [Child] private ImmutableArray<DiagnosticDescriptor> supportedDiagnostics;
        /// <summary>
        /// Set once in the constructor; when true the imported fields below are never filled, so
        /// every entry point tests this flag before touching them.
        /// </summary>
        private readonly bool disabled;

        /// <summary>
        /// Runs every diagnostic registered for the symbol's kind against one node, adding a
        /// DiagnosticInfo to the shared list for each that passes its filter and has an identifier
        /// location.
        /// </summary>
        private void AnalyzeSymbol( ISymbol symbol, SyntaxNode syntaxNode, SemanticModelContext semanticModelContext, CancellationToken cancellationToken, QuickActionEvaluationCache cache )
        {
            try
            {
                // Kinds with no registered diagnostic return before any document or context work
                // is done.
                if ( !this.diagnosticsBySymbolKind.TryGetValue( symbol.Kind, out var quickActions ) )
                {
                    return;
                }
                
                var document = semanticModelContext.Project.GetDocument( syntaxNode.SyntaxTree );

                if ( document == null )
                {
                    return;
                }

                // The context is built once per symbol and reused for the filter and message
                // arguments of every candidate diagnostic.
                var context = this.contextFactory.CreateContext( symbol, syntaxNode, semanticModelContext.SemanticModel, document, semanticModelContext.ProjectInfo, cache );

                if ( context == null )
                {
                    return;
                }

                foreach ( var diagnostic in quickActions )
                {
                    if ( !this.filterEvaluator.IsEligible( context, diagnostic, cancellationToken ) )
                        continue;

                    // The location is the node's identifier as found by the language adapter, so
                    // the squiggle covers the name rather than the whole declaration.
                    var location = semanticModelContext.LanguageAdapter.GetIdentifierLocation( syntaxNode );

                    if ( location == null )
                    {
                        TraceUtility.TraceInformation( "{0} node is eligible for {1} but location was not found.", syntaxNode.ToString(), diagnostic.GetType().FullName );

                        continue;
                    }

                    // The descriptor lookup cannot miss, because the constructor fills both
                    // dictionaries from the same diagnostic in the same loop iteration.
                    var roslynDiagnostic = Diagnostic.Create( this.diagnosticDescriptors[diagnostic], location, diagnostic.GetMessageArguments( context ) );

                    semanticModelContext.DiagnosticInstances.Add( new DiagnosticInfo( roslynDiagnostic, symbol, semanticModelContext.Project ) );
                }
            }
            catch ( TransientCodeModelException exception )
            {
                // The exception is only traced and not rethrown, so the walker goes on with the
                // remaining nodes of the tree.
                TraceUtility.TraceError( exception.ToString() );
            }
        }
        
        /// <summary>
        /// Maps PostSharp severities onto Roslyn ones: Error and Fatal become Error, Warning stays
        /// Warning, Info and ImportantInfo become Info, and any other value yields Hidden.
        /// </summary>
        private static DiagnosticSeverity ConvertSeverity( SeverityType severityType )
        {
            switch ( severityType )
            {
                case SeverityType.Error:
                case SeverityType.Fatal:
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
        /// Calls the action once for each Roslyn symbol kind covered by the multicast flags; for
        /// example, Method together with Property calls it with Method and then Property.
        /// </summary>
        private static void DecomposeMulticastTarget( MulticastTargets flags, Action<SymbolKind> action )
        {
            if ( ( flags & MulticastTargets.AnyType ) != 0 )
            {
                action( SymbolKind.NamedType );
            }

            // Methods and both kinds of constructor share the Method symbol kind, so any of the
            // three flags yields a single call.
            if ( ( flags & ( MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor ) ) != 0 )
            {
                action( SymbolKind.Method );
            }

            if ( ( flags & MulticastTargets.Event ) != 0 )
            {
                action( SymbolKind.Event );
            }

            if ( ( flags & MulticastTargets.Field ) != 0 )
            {
                action( SymbolKind.Field );
            }

            if ( ( flags & MulticastTargets.Parameter ) != 0 )
            {
                action( SymbolKind.Parameter );
            }

            if ( ( flags & MulticastTargets.Property ) != 0 )
            {
                action( SymbolKind.Property );
            }
        }

        [Import] [Reference] private QuickActionProvider quickActionProvider;
        [Import] [Reference] private RoslynQuickActionFilterEvaluator filterEvaluator;
        [Import] [Reference] private RoslynContextFactory contextFactory;
        [Import] [Reference] private Lazy<Microsoft.VisualStudio.LanguageServices.VisualStudioWorkspace> workspace;
        [Import] [Reference] private DiagnosticHub diagnosticHub;
        [Import] [Reference] private Lazy<IOptionsService> optionsService;
        [Import] [Reference] private Lazy<IQuickActionContextProjectTable> projectTable;

        /// <summary>
        /// Returns an empty set while disabled or while the editor option hides diagnostics; the
        /// disabled check comes first, so the unfilled options import is never read.
        /// </summary>
        public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics => !this.disabled && this.optionsService.Value.EditorOptions.ShowDiagnostics ? this.supportedDiagnostics : ImmutableArray<DiagnosticDescriptor>.Empty;


        /// <summary>
        /// Registration is skipped when disabled, so no callbacks ever reach the null service
        /// fields.
        /// </summary>
        public override void Initialize( AnalysisContext context )
        {
            if ( !this.disabled )
            {
                context.RegisterSemanticModelAction( this.AnalyzeSemanticModel );
            }
        }

        /// <summary>
        /// Checks the option again on every call, because it can be switched off after the action
        /// was registered.
        /// </summary>
        private void AnalyzeSemanticModel( SemanticModelAnalysisContext analysisContext )
        {
            if ( !this.disabled && this.optionsService.Value.EditorOptions.ShowDiagnostics )
            {
                try
                {
                    if ( TraceUtility.TraceInformationEnabled )
                    {
                        // Timing is taken only when information tracing is on; the finally block
                        // logs the elapsed time even when analysis throws.
                        var stopwatch = Stopwatch.StartNew();

                        try
                        {
                            this.AnalyzeSemanticModelCore( analysisContext );
                        }
                        finally
                        {
                            stopwatch.Stop();

                            TraceUtility.TraceInformation( "Semantic analysis time {0}", stopwatch.Elapsed );
                        }
                    }
                    else
                    {
                        this.AnalyzeSemanticModelCore( analysisContext );
                    }
                }
                catch ( COMException e )
                {
                    if ( e.HResult == unchecked((int)0x80010100) )
                    {
                        // Ignore COMExceptions thrown if Roslyn call Devenv and the process is busy.
                        // See http://www.pinvoke.net/default.aspx/Constants/RPC_E.html
                        TraceUtility.TraceInformation(
                            "Semantic analysis failed. Exception from HRESULT: 0x80010100 (RPC_E_SYS_CALL_FAILED) ignored." );
                    }
                    else
                    {
                        // COM failures with any other HRESULT propagate unchanged.
                        throw;
                    }
                }
                catch ( Exception )
                {
                    // Every other exception is logged as a warning and then rethrown to Roslyn.
                    TraceUtility.TraceWarning( "Semantic analysis failed" );
                    throw;
                }
            }
        }

        /// <summary>
        /// Finds the project for the semantic model, walks its syntax tree, reports what
        /// AnalyzeSymbol collected and publishes the same list to the diagnostic hub.
        /// </summary>
        private void AnalyzeSemanticModelCore( SemanticModelAnalysisContext analysisContext )
        {
            var filePath = analysisContext.SemanticModel?.SyntaxTree?.FilePath;

            if ( filePath == null )
            {
                return;
            }

            // One evaluation cache covers the whole tree walk and is disposed when the walk ends,
            // even on an early return.
            using ( var cache = new QuickActionEvaluationCache( $"diagnostic AnalyzeSemanticModel for {filePath}" ) )
            {
                // The workspace is read by reflection, first from a Workspace property on the
                // options and then from Services.Workspace; if neither exists it stays null and
                // the workspace comparison below returns.
                var workspaceObject = analysisContext.Options?.GetType().GetProperty( "Workspace" )?.GetValue( analysisContext.Options ) as Microsoft.CodeAnalysis.Workspace;

                if ( workspaceObject == null )
                {
                    var servicesProperty = analysisContext.Options?.GetType().GetProperty( "Services" )?.GetValue( analysisContext.Options );

                    workspaceObject = servicesProperty?.GetType().GetProperty( "Workspace" )?.GetValue( servicesProperty ) as Microsoft.CodeAnalysis.Workspace;
                }

                if ( !Path.IsPathRooted( filePath ) )
                {
                    // We don't care about diagnostics in projections, router projects, implicit projects.
                    return;
                }

                // Reference comparison: only models coming from the Visual Studio workspace are
                // analyzed.
                if ( workspaceObject != this.workspace.Value )
                {
                    return;
                }

                // FindProject returns the first project in the current solution whose assembly
                // name equals the compilation's, or null when the solution is null or nothing
                // matches.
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

                // The adapter chosen from the model's language handles generated-file detection,
                // node-to-symbol mapping and identifier locations for the rest of the walk.
                var languageAdapter = RoslynLanguageAdapterFactory.Create( analysisContext.SemanticModel.Language );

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

                // AnalyzeSymbol fills this list through semanticModelContext.DiagnosticInstances
                // while the walker runs.
                var diagnostics = new List<DiagnosticInfo>();
                var semanticModelContext = SemanticModelContext.Create( analysisContext.SemanticModel, project, languageAdapter, diagnostics, document, this.contextFactory );

                if ( semanticModelContext == null )
                {
                    TraceUtility.TraceInformation( "Cannot create SemanticModelContext." );
                    return;
                }

                var syntaxWalker = new MySyntaxWalker( this, semanticModelContext, analysisContext.CancellationToken, cache );

                syntaxWalker.Visit( analysisContext.SemanticModel.SyntaxTree.GetRoot( analysisContext.CancellationToken ) );

                // Diagnostics are reported only after the full walk, in the order the walker found
                // them.
                foreach ( var diagnosticInfo in diagnostics )
                {
                    analysisContext.ReportDiagnostic( diagnosticInfo.Diagnostic );
                }

                // The hub receives the same list that was reported, keyed by the semantic model.
                this.diagnosticHub.SetDiagnostics( analysisContext.SemanticModel, diagnostics );
            }
        }

        private Microsoft.CodeAnalysis.Project FindProject( SemanticModelAnalysisContext analysisContext )
        {
            if ( this.workspace.Value.CurrentSolution != null )
            {
                foreach ( var candidate in this.workspace.Value.CurrentSolution.Projects )
                {
                    if ( candidate.AssemblyName == analysisContext.SemanticModel.Compilation.AssemblyName )
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The Visual Studio composition service satisfies the imports of this instance, then the
        /// descriptors and the kind index are built from the provider's diagnostics.
        /// </summary>
        public PostSharpDiagnosticAnalyzer()
        {
            if ( !VsPackageInitializationHandler.FullyInitialized )
            {
                this.disabled = true;
            }
            else
            {
                var componentModel = (Microsoft.VisualStudio.ComponentModelHost.IComponentModel) Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService( typeof(Microsoft.VisualStudio.ComponentModelHost.SComponentModel) );

                componentModel.DefaultCompositionService.SatisfyImportsOnce( this );


                foreach ( var diagnostic in this.quickActionProvider.Diagnostics )
                {
                    this.diagnosticDescriptors.Add(
                        diagnostic,
                        new DiagnosticDescriptor( diagnostic.Id, diagnostic.Title, diagnostic.MessageFormat, "PostSharp", ConvertSeverity( diagnostic.Severity ), true ) );

                    // The lambda below captures this local, and the diagnostic is added to the
                    // list of each symbol kind its targets decompose into.
                    var diagnostic1 = diagnostic;

                    DecomposeMulticastTarget(
                        diagnostic.AcceptableTargets,
                        symbolKind =>
                        {
                            // The list for a kind is created the first time that kind comes up, so
                            // kinds no diagnostic targets stay absent and AnalyzeSymbol returns
                            // early for them.
                            if ( !this.diagnosticsBySymbolKind.TryGetValue( symbolKind, out var list ) )
                            {
                                list = new List<IQuickActionDiagnostic>();
                                this.diagnosticsBySymbolKind.Add( symbolKind, list );
                            }

                            list.Add( diagnostic1 );
                        } );
                }

                // The set returned by SupportedDiagnostics contains one descriptor per
                // quick-action diagnostic.
                this.supportedDiagnostics = ImmutableArray.Create( this.diagnosticDescriptors.Values.ToArray() );
            }
        }

        /// <summary>
        /// Per-tree data shared by the walker and AnalyzeSymbol; it is frozen once built, and its
        /// [Reference] properties are not frozen with it, so the diagnostic list remains open for
        /// additions.
        /// </summary>
        [Freezable]
        private class SemanticModelContext
        {
            [Reference] public SemanticModel SemanticModel { get; private set; }

            [Reference] public Project Project { get; private set; }

            [Reference] public IList<DiagnosticInfo> DiagnosticInstances { get; private set; }

            [Reference] public IRoslynLanguageAdapter LanguageAdapter { get; private set; }

            [Reference] public PostSharp.VisualStudio.Model.Code.ProjectInfo ProjectInfo { get; private set; }

            /// <summary>
            /// Returns null when the factory has no document info, and the caller then stops
            /// analysis of the tree; otherwise the context is frozen before it is returned.
            /// </summary>
            public static SemanticModelContext Create( SemanticModel semanticModel, Project project, IRoslynLanguageAdapter languageAdapter, List<DiagnosticInfo> diagnostics, Document document, RoslynContextFactory roslynContextFactory )
            {
                var context = new SemanticModelContext {SemanticModel = semanticModel, Project = project, LanguageAdapter = languageAdapter, DiagnosticInstances = diagnostics};

                var documentInfo = roslynContextFactory.GetDocumentInfo( document );
                if ( documentInfo == null )
                {
                    TraceUtility.TraceInformation( "Cannot retrieve docuemnt info" );
                    return null;
                }
                context.ProjectInfo = documentInfo.ProjectInfo;

                // Freezing happens after ProjectInfo is set, the last assignment, because the
                // properties cannot be changed afterwards.
                Post.Cast<SemanticModelContext, IFreezable>( context ).Freeze();

                return context;
            }
        }

        /// <summary>
        /// Thread-affine walker made fresh for each tree; it carries the cancellation token and
        /// evaluation cache into each AnalyzeSymbol call.
        /// </summary>
        [ThreadAffine]
        private class MySyntaxWalker : SyntaxWalker
        {
            private readonly CancellationToken cancellationToken;
            [Reference] private readonly PostSharpDiagnosticAnalyzer parent;
            [Reference] private readonly QuickActionEvaluationCache quickActionCache;
            [Reference] private readonly SemanticModelContext semanticModelContext;

            /// <summary>
            /// Every node that maps to a symbol is analyzed before its children, and then
            /// base.Visit descends, so the whole tree is covered top-down.
            /// </summary>
            public override void Visit( SyntaxNode node )
            {
                if ( node == null )
                {
                    return;
                }

                var symbol = this.semanticModelContext.LanguageAdapter.ToSymbol( node, this.semanticModelContext.SemanticModel, false, this.cancellationToken );

                if ( symbol != null )
                {
                    this.parent.AnalyzeSymbol( symbol, node, this.semanticModelContext, cancellationToken, this.quickActionCache );
                }

                base.Visit( node );
            }

            /// <summary>
            /// SyntaxWalkerDepth.Node restricts the walk to nodes, so tokens and trivia are never
            /// passed to Visit.
            /// </summary>
            public MySyntaxWalker( PostSharpDiagnosticAnalyzer parent, SemanticModelContext semanticModelContext, CancellationToken cancellationToken, QuickActionEvaluationCache cache ) : base(
                SyntaxWalkerDepth.Node )
            {
                this.parent = parent;
                this.semanticModelContext = semanticModelContext;
                this.cancellationToken = cancellationToken;
                this.quickActionCache = cache;
            }
        }
    }
}
