/*
 * Turns the quick-action diagnostics of the quick action provider into Roslyn diagnostics for
 * Visual Studio. The constructor fills its imports from the global component model, builds one
 * descriptor per diagnostic and indexes each diagnostic under the symbol kinds it can target. For
 * each semantic model whose tree has a rooted path and belongs to the Visual Studio workspace, a
 * syntax walker maps every node to a symbol. AnalyzeSymbol then checks that symbol against the
 * diagnostics indexed for its kind. The collected results are reported to Roslyn and handed to the
 * diagnostic hub. Descriptors and indexes are built only in the constructor, so everything else
 * depends on it having run.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.Extensibility;
using PostSharp.HQ;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Package.Services;
using PostSharp.VisualStudio.Package.Services.Language;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Package.View.Diagnostics
{
    /// <summary>
    /// Registered for both C# and Visual Basic; the language adapter picked per semantic model
    /// handles syntax differences.
    /// </summary>
    [DiagnosticAnalyzer( "C#", "Visual Basic" )]
    [Immutable]
    public class MyDiagnosticAnalyzer : DiagnosticAnalyzer
    {
        /// <summary>
        /// Its Diagnostics list is read once in the constructor to build the descriptors and the
        /// symbol-kind index.
        /// </summary>
        [Import] [Reference] private QuickActionProvider quickActionProvider;

        [Import] [Reference] private RoslynQuickActionFilterEvaluator filterEvaluator;

        /// <summary>
        /// Holds the descriptor for each diagnostic; AnalyzeSymbol indexes into it directly, so
        /// every diagnostic in diagnosticsBySymbolKind needs an entry here.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Aggregation )]
        private readonly AdvisableDictionary<IQuickActionDiagnostic, DiagnosticDescriptor> diagnosticDescriptors =
            new AdvisableDictionary<IQuickActionDiagnostic, DiagnosticDescriptor>();

        /// <summary>
        /// Builds the filter context for a symbol; a null context makes AnalyzeSymbol skip that
        /// symbol.
        /// </summary>
        [Reference, Import] private RoslynContextFactory contextFactory;

        /// <summary>
        /// Index from symbol kind to the diagnostics that may apply, so a visited symbol is only
        /// checked against relevant diagnostics; each list holds a diagnostic at most once.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Aggregation )]
        AdvisableDictionary<SymbolKind, List<IQuickActionDiagnostic>> diagnosticsBySymbolKind =
            new AdvisableDictionary<SymbolKind, List<IQuickActionDiagnostic>>();

        /// <summary>
        /// Used to pick which analysis runs are handled and to look up the project by assembly
        /// name.
        /// </summary>
        [Import]
        [Reference]
        private VisualStudioWorkspace workspace;

        [Import] [Reference] private DiagnosticHub diagnosticHub;

        /// <summary>
        /// ShowDiagnostics is read on every analysis run, so changing the option takes effect at
        /// the next run.
        /// </summary>
        [Import] [Reference] private Lazy<IOptionsService> optionsService;

        /// <summary>
        /// Set once at the end of the constructor from the descriptor values.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Aggregation )] private ImmutableArray<DiagnosticDescriptor> supportedDiagnostics;


        public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics => this.supportedDiagnostics;

        /// <summary>
        /// Appends a DiagnosticInfo for each eligible diagnostic of one symbol to
        /// diagnosticInstances. It returns with nothing added when the symbol kind has no
        /// diagnostics, the tree has no document in the project, or no context can be built.
        /// </summary>
        void AnalyzeSymbol(
            ISymbol symbol,
            SemanticModel semanticModel,
            SyntaxNode syntaxNode,
            Project project,
            IList<DiagnosticInfo> diagnosticInstances,
            IRoslynLanguageAdapter languageAdapter,
            CancellationToken cancellationToken,
            QuickActionFilterCache cache )
        {
            try
            {
                // Checked first so symbols of kinds no diagnostic targets cost no further work.
                if ( !this.diagnosticsBySymbolKind.TryGetValue( symbol.Kind, out var diagnostics ) )
                {
                    return;
                }

                var document = project.GetDocument( syntaxNode.SyntaxTree );
                if ( document == null )
                {
                    return;
                }

                // The shared cache is passed in so filter results can be reused across the symbols
                // of one semantic model.
                var context = this.contextFactory.CreateContext(
                    symbol,
                    syntaxNode,
                    semanticModel,
                    document,
                    cache );
                if ( context == null )
                {
                    return;
                }

                foreach ( var diagnostic in diagnostics )
                {
                    if ( this.filterEvaluator.IsEligible( context, diagnostic, cancellationToken ) )
                    {
                        // Diagnostics are anchored on the identifier, not the whole node.
                        var location = languageAdapter.GetIdentifierLocation( syntaxNode );

                        if ( location != null )
                        {
                            // Message arguments come from the context and fill the descriptor's
                            // MessageFormat.
                            var diagnosticInstance = Diagnostic.Create(
                                this.diagnosticDescriptors[diagnostic],
                                location,
                                diagnostic.GetMessageArguments( context ) );

                            diagnosticInstances.Add( new DiagnosticInfo( diagnosticInstance, symbol, project ) );
                        }
                        else
                        {
                            // An eligible node without an identifier location is only traced and
                            // produces no diagnostic.
                            TraceUtility.TraceInformation(
                                "{0} node is eligible for {1} but location was not found.",
                                syntaxNode.ToString(),
                                diagnostic.GetType().FullName );
                        }
                    }
                }
            }
            catch ( TransientCodeModelException ex )
            {
                // The exception is logged and swallowed, so diagnostics already added for this
                // symbol stay in the list and the walk goes on with the next node.
                TraceUtility.TraceError( ex.ToString() );
            }
        }

        /// <summary>
        /// Fatal maps to Error and ImportantInfo to Info; any other severity falls to Hidden.
        /// </summary>
        static DiagnosticSeverity ConvertSeverity( SeverityType severityType )
        {
            switch ( severityType )
            {
                case SeverityType.Error:
                case SeverityType.Fatal:
                    return DiagnosticSeverity.Error;

                case SeverityType.Warning:
                    return DiagnosticSeverity.Warning;

                case SeverityType.ImportantInfo:
                case SeverityType.Info:
                    return DiagnosticSeverity.Info;

                default:
                    return DiagnosticSeverity.Hidden;
            }
        }

        /// <summary>
        /// Calls action once per matching check. For example, Method | Property calls it with
        /// Method, Method, then Property, because Method is tested twice; the constructor's
        /// Contains check removes the repeat.
        /// </summary>
        static void DecomposeMulticastTarget( MulticastTargets flags, Action<SymbolKind> action )
        {
            if ( (flags & MulticastTargets.AnyType) != 0 )
            {
                action( SymbolKind.NamedType );
            }

            // Roslyn represents constructors as Method symbols, so both constructor flags map to
            // Method.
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

            if ( (flags & MulticastTargets.Method) != 0 )
            {
                action( SymbolKind.Method );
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
            // All work is per semantic model; the walker covers every node of the tree in one
            // pass.
            context.RegisterSemanticModelAction( this.AnalyzeSemanticModel );
        }

        void AnalyzeSemanticModel( SemanticModelAnalysisContext analysisContext )
        {
            // When disabled, nothing is reported and the hub is not updated for this model.
            if ( this.optionsService.Value.EditorOptions.ShowDiagnostics )
            {
                // One cache per semantic model, disposed when the analysis ends; its name carries
                // the file path.
                using ( var cache =
                    new QuickActionFilterCache(
                        string.Format(
                            "diagnostic AnalyzeSemanticModel for {0}",
                            analysisContext.SemanticModel.SyntaxTree.FilePath ) ) )
                {
                    // The workspace is read by reflection, through the "Workspace" property of the
                    // options' runtime type.
                    var workspace =
                        (Workspace)analysisContext.Options.GetType().GetProperty( "Workspace" )
                        .GetValue( analysisContext.Options );

                    // Trees without a rooted path or from another workspace are skipped.
                    if ( Path.IsPathRooted( analysisContext.SemanticModel.SyntaxTree.FilePath )
                         && workspace == this.workspace )
                    {
                        var project = this.FindProject( analysisContext );
                        if ( project == null )
                        {
                            // Without a matching project nothing is reported or sent to the hub.
                            return;
                        }

                        var languageAdapter =
                            RoslynLanguageAdapterFactory.Create( analysisContext.SemanticModel.Language );

                        var diagnosticInstances = new List<DiagnosticInfo>();


                        // The walker calls back into AnalyzeSymbol for every node that maps to a
                        // symbol, filling diagnosticInstances.
                        var walker = new MySyntaxWalker(
                            this,
                            analysisContext.SemanticModel,
                            project,
                            diagnosticInstances,
                            languageAdapter,
                            analysisContext.CancellationToken,
                            cache );
                        walker.Visit(
                            analysisContext.SemanticModel.SyntaxTree.GetRoot( analysisContext.CancellationToken ) );

                        foreach ( var diagnosticInstance in diagnosticInstances )
                        {
                            analysisContext.ReportDiagnostic( diagnosticInstance.Diagnostic );
                        }

                        // The hub gets the same list, including each diagnostic's symbol and
                        // project.
                        this.diagnosticHub.SetDiagnostics( analysisContext.SemanticModel, diagnosticInstances );
                    }
                }
            }
        }

        /// <summary>
        /// Matches projects by assembly name and returns the first hit, or null when none matches.
        /// </summary>
        Project FindProject( SemanticModelAnalysisContext analysisContext )
        {
            foreach ( var p in this.workspace.CurrentSolution.Projects )
            {
                if ( p.AssemblyName == analysisContext.SemanticModel.Compilation.AssemblyName )
                {
                    return p;
                }
            }

            return null;
        }


        /// <summary>
        /// Walks one syntax tree on one thread, forwarding each node that resolves to a symbol to
        /// the parent analyzer with the shared per-model state.
        /// </summary>
        [ThreadAffine]
        private class MySyntaxWalker : SyntaxWalker
        {
            [Reference] private readonly MyDiagnosticAnalyzer parent;

            [Reference] readonly IList<DiagnosticInfo> diagnostics;

            [Reference] private readonly SemanticModel semanticModel;

            [Reference] private readonly Project project;

            private readonly CancellationToken cancellationToken;

            [Reference] private readonly QuickActionFilterCache quickActionCache;

            [Reference] private readonly IRoslynLanguageAdapter languageAdapter;

            /// <summary>
            /// SyntaxWalkerDepth.Node makes the walk descend into nodes only, not tokens or trivia.
            /// </summary>
            public MySyntaxWalker(
                MyDiagnosticAnalyzer parent,
                SemanticModel semanticModel,
                Project project,
                IList<DiagnosticInfo> diagnostics,
                IRoslynLanguageAdapter languageAdapter,
                CancellationToken cancellationToken,
                QuickActionFilterCache cache )
                : base( SyntaxWalkerDepth.Node )
            {
                this.parent = parent;
                this.diagnostics = diagnostics;
                this.semanticModel = semanticModel;
                this.project = project;
                this.languageAdapter = languageAdapter;
                this.cancellationToken = cancellationToken;
                this.quickActionCache = cache;
            }

            /// <summary>
            /// Pre-order: a node is analyzed before its children, and a null node ends that branch.
            /// </summary>
            public override void Visit( SyntaxNode node )
            {
                if ( node == null )
                {
                    return;
                }

                var symbol = this.languageAdapter.ToSymbol( node, this.semanticModel, false, this.cancellationToken );
                if ( symbol != null )
                {
                    this.parent.AnalyzeSymbol(
                        symbol,
                        this.semanticModel,
                        node,
                        this.project,
                        this.diagnostics,
                        this.languageAdapter,
                        this.cancellationToken,
                        this.quickActionCache );
                }

                // Children are visited whether or not this node had a symbol.
                base.Visit( node );
            }
        }


        /// <summary>
        /// Relies on the Visual Studio global service provider, so it only works inside the IDE.
        /// </summary>
        public MyDiagnosticAnalyzer()
        {
            var serviceProvider =
                (IComponentModel)Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(
                    typeof( SComponentModel ) );
            // Imports must be satisfied before quickActionProvider is used below.
            serviceProvider.DefaultCompositionService.SatisfyImportsOnce( this );

            // Initialize diagnostic descriptors.
            foreach ( var d in this.quickActionProvider.Diagnostics )
            {
                this.diagnosticDescriptors.Add(
                    d,
                    new DiagnosticDescriptor(
                        d.Id,
                        d.Title,
                        d.MessageFormat,
                        "PostSharp",
                        ConvertSeverity( d.Severity ),
                        true ) );
                // Captured by the lambda below.
                var diagnostic = d;
                DecomposeMulticastTarget(
                    d.AcceptableTargets,
                    syntaxKind =>
                    {
                        // The list for a symbol kind is created on first use.
                        if ( !this.diagnosticsBySymbolKind.TryGetValue( syntaxKind, out var diagnostics ) )
                        {
                            diagnostics = new List<IQuickActionDiagnostic>();
                            this.diagnosticsBySymbolKind.Add( syntaxKind, diagnostics );
                        }

                        // Prevents duplicates when DecomposeMulticastTarget reports the same kind
                        // twice.
                        if ( !diagnostics.Contains( diagnostic ) )
                        {
                            diagnostics.Add( diagnostic );
                        }
                    } );
            }

            // The order follows the dictionary's enumeration of its values.
            this.supportedDiagnostics = ImmutableArray.Create( this.diagnosticDescriptors.Values.ToArray() );
        }
    }
}
