/*
 * Reports quick-action rules as Roslyn diagnostics for C# and Visual Basic files open in Visual
 * Studio. The constructor pulls the rules from the imported provider, builds one descriptor per
 * rule and an index from symbol kind to rules. For each semantic model, a guarded action checks
 * the option, workspace, project and file, then builds a per-file SemanticModelContext. A syntax
 * walker turns each node into a symbol, and AnalyzeSymbol appends a DiagnosticInfo to the
 * context's shared list for every eligible rule. After the walk, the list is reported to Roslyn
 * and passed to the diagnostic hub. If the package is not fully initialized when the analyzer is
 * constructed, the analyzer stays disabled for its whole lifetime.
 */
namespace PostSharp.VisualStudio.Package.View.Diagnostics
{
  using LanguageServices = Microsoft.VisualStudio.LanguageServices;
  using PostSharp.Patterns.Collections;
  using PostSharp.Extensibility;
  using PostSharp.VisualStudio.Package.Services;
  using PostSharp.VisualStudio.Services.QuickAction;
  using Microsoft.CodeAnalysis;
  using Microsoft.CodeAnalysis.Diagnostics;
  using Microsoft.VisualStudio.Shell.Interop;
  using PostSharp.VisualStudio.Utils;
  using PostSharp.VisualStudio.Services.Configuration;
  using Microsoft.VisualStudio.Shell;
  using PostSharp.VisualStudio.Package.Services.Language;
  using Microsoft.VisualStudio.ComponentModelHost;
  using System;
  using System.Collections.Generic;
  using System.Collections.Immutable;
  using System.ComponentModel.Composition;
  using System.Linq;
  using System.Threading;
  using PostSharp.Settings;
  using PostSharp.Patterns.Threading;
  using System.IO;
  using System.Diagnostics;
  using PostSharp.Patterns.Model;

  /// <summary>
  /// All fields are filled only in the constructor; every later member only reads them.
  /// </summary>
  [DiagnosticAnalyzer( LanguageNames.CSharp, LanguageNames.VisualBasic )]
  [Immutable]
  public class PostSharpDiagnosticAnalyzer : DiagnosticAnalyzer
  {
    /// <summary>
    /// One descriptor per rule, keyed by the rule object. AnalyzeSymbol looks descriptors up here
    /// for Diagnostic.Create, so every rule placed in diagnosticsBySymbolKind must also have an
    /// entry here, which the constructor ensures.
    /// </summary>
    private AdvisableDictionary<IQuickActionDiagnostic, DiagnosticDescriptor> diagnosticDescriptors = new AdvisableDictionary<IQuickActionDiagnostic, DiagnosticDescriptor>();
    /// <summary>
    /// A rule is listed under each kind its AcceptableTargets decomposes to, so Method|Property
    /// puts it in two lists. A kind with no rules has no entry, and AnalyzeSymbol returns early for
    /// it.
    /// </summary>
    private AdvisableDictionary<SymbolKind, List<IQuickActionDiagnostic>> diagnosticsBySymbolKind = new AdvisableDictionary<SymbolKind, List<IQuickActionDiagnostic>>();
    private readonly bool disabled;

    /// <summary>
    /// The imported fields are filled by SatisfyImportsOnce in the constructor and stay null when
    /// the analyzer is disabled.
    /// </summary>
    [Import]
    [Reference]
    private QuickActionProvider quickActionProvider;

    [Import]
    [Reference]
    private RoslynQuickActionFilterEvaluator filterEvaluator;

    [Import]
    [Reference]
    private RoslynContextFactory contextFactory;

    [Import]
    [Reference]
    private LanguageServices.VisualStudioWorkspace workspace;

    [Import]
    [Reference]
    private DiagnosticHub diagnosticHub;

    /// <summary>
    /// Lazy, so the options service is resolved on the first analysis and not during construction.
    /// </summary>
    [Import]
    [Reference]
    private Lazy<IOptionsService> optionsService;

    /// <summary>
    /// Left at its default value when disabled; SupportedDiagnostics returns Empty in that case
    /// instead of this field.
    /// </summary>
    private ImmutableArray<DiagnosticDescriptor> supportedDiagnostics;

    public PostSharpDiagnosticAnalyzer()
    {
      // Initialization is skipped entirely here, so no imports are resolved and no descriptors are
      // built.
      if ( !VsPackageInitializationHandler.FullyInitialized )
      {
        this.disabled = true;
      }
      else
      {
        // Imports must be satisfied before the loop below reads quickActionProvider.
        IComponentModel componentModel = (IComponentModel) ServiceProvider.GlobalProvider.GetService( typeof (SComponentModel) );
        componentModel.DefaultCompositionService.SatisfyImportsOnce( (object) this );

        foreach ( IQuickActionDiagnostic diagnostic in this.quickActionProvider.Diagnostics )
        {
          // Each descriptor gets the category "PostSharp" and is enabled by default. Add throws if
          // the provider yields the same rule object twice.
          this.diagnosticDescriptors.Add( diagnostic, new DiagnosticDescriptor( diagnostic.Id, diagnostic.Title, diagnostic.MessageFormat, "PostSharp", ConvertSeverity( diagnostic.Severity ), true ) );
          IQuickActionDiagnostic diagnostic1 = diagnostic;
          // The callback runs once per symbol kind matched by the rule's targets and creates that
          // kind's list on first use.
          DecomposeMulticastTarget( ( (IQuickActionRule) diagnostic ).AcceptableTargets, symbolKind =>
          {
            List<IQuickActionDiagnostic> list;
            if ( !this.diagnosticsBySymbolKind.TryGetValue( symbolKind, out list ) )
            {
              list = new List<IQuickActionDiagnostic>();
              this.diagnosticsBySymbolKind.Add( symbolKind, list );
            }
            list.Add( diagnostic1 );
          } );
        }

        // Snapshots the descriptors once, so every later SupportedDiagnostics call returns the
        // same array.
        this.supportedDiagnostics = ImmutableArray.Create( this.diagnosticDescriptors.Values.ToArray() );
      }
    }

    public override System.Collections.Immutable.ImmutableArray<Microsoft.CodeAnalysis.DiagnosticDescriptor> SupportedDiagnostics
    {
      get
      {
        if ( this.disabled )
          return ImmutableArray<DiagnosticDescriptor>.Empty;
        return this.supportedDiagnostics;
      }
    }

    /// <summary>
    /// Runs once per walked node that resolved to a symbol. It creates one RoslynContext per node
    /// and tests each rule indexed under the symbol's kind against it. Eligible rules are not
    /// reported directly: they are appended to the context's shared list, and the caller reports
    /// them after the walk.
    /// </summary>
    private void AnalyzeSymbol(
      ISymbol symbol,
      SyntaxNode syntaxNode,
      PostSharpDiagnosticAnalyzer.SemanticModelContext semanticModelContext,
      CancellationToken cancellationToken,
      QuickActionEvaluationCache cache )
    {
      try
      {
        List<IQuickActionDiagnostic> quickActionDiagnostics;
        if ( !this.diagnosticsBySymbolKind.TryGetValue( symbol.Kind, out quickActionDiagnostics ) )
          return;
        // Null when the syntax tree does not belong to the project found for this model, in which
        // case the node yields nothing.
        Document document = semanticModelContext.Project.GetDocument( syntaxNode.SyntaxTree );
        if ( (object) document == null )
          return;
        // The cache is the one created for the whole file, so evaluations are shared across every
        // node of one walk.
        RoslynContext context = this.contextFactory.CreateContext( symbol, syntaxNode, semanticModelContext.SemanticModel, document, semanticModelContext.Hierarchy, semanticModelContext.TargetProjects, semanticModelContext.DteSolution, cache );
        if ( (object) context == null )
          return;
        foreach ( IQuickActionDiagnostic quickActionDiagnostic in quickActionDiagnostics )
        {
          if ( this.filterEvaluator.IsEligible( context, (IQuickActionRule) quickActionDiagnostic, cancellationToken ) )
          {
            // A rule can be eligible yet produce no diagnostic if the language adapter finds no
            // identifier location; that case is only traced.
            Location identifierLocation = semanticModelContext.LanguageAdapter.GetIdentifierLocation( syntaxNode );
            if ( identifierLocation != (Location) null )
            {
              // The message format's placeholders are filled from the rule's own
              // GetMessageArguments, evaluated against the same context used for eligibility.
              Diagnostic diagnostic = Diagnostic.Create( this.diagnosticDescriptors[quickActionDiagnostic], identifierLocation, quickActionDiagnostic.GetMessageArguments( (QuickActionContext) context ) );
              semanticModelContext.DiagnosticInstances.Add( new DiagnosticInfo( diagnostic, symbol, semanticModelContext.Project ) );
            }
            else
              TraceUtility.TraceInformation( "{0} node is eligible for {1} but location was not found.", (object) syntaxNode.ToString(), (object) quickActionDiagnostic.GetType().FullName );
          }
        }
      }
      catch ( TransientCodeModelException ex )
      {
        // The exception is traced and swallowed, so the rest of this node's rules are dropped but
        // the walk continues with the next node.
        TraceUtility.TraceError( ex.ToString() );
      }
    }

    /// <summary>
    /// Maps build-time severities onto Roslyn's four levels: Fatal becomes Error, ImportantInfo
    /// becomes Info, and any value not listed becomes Hidden.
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
    /// Calls the action once per symbol kind covered by the flags, in a fixed order. For example,
    /// AnyType|Field gives NamedType, then Field. Both constructor flags fold into Method. Flags of
    /// zero produce no call, so such a rule is never indexed and never fires.
    /// </summary>
    private static void DecomposeMulticastTarget( MulticastTargets flags, Action<SymbolKind> action )
    {
      if ( ( flags & MulticastTargets.AnyType ) != 0 )
        action( SymbolKind.NamedType );
      if ( ( flags & ( MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor ) ) != 0 )
        action( SymbolKind.Method );
      if ( ( flags & MulticastTargets.Event ) != 0 )
        action( SymbolKind.Event );
      if ( ( flags & MulticastTargets.Field ) != 0 )
        action( SymbolKind.Field );
      if ( ( flags & MulticastTargets.Parameter ) != 0 )
        action( SymbolKind.Parameter );
      if ( ( flags & MulticastTargets.Property ) == 0 )
        return;
      action( SymbolKind.Property );
    }

    public override void Initialize( AnalysisContext context )
    {
      if ( this.disabled )
        return;
      // Only a semantic-model action is registered, so analysis runs once per file model, not per
      // symbol or node. A disabled analyzer registers nothing.
      context.RegisterSemanticModelAction( new Action<SemanticModelAnalysisContext>( this.AnalyzeSemanticModel ) );
    }

    private void AnalyzeSemanticModel( SemanticModelAnalysisContext analysisContext )
    {
      // The editor option is read on every call, so toggling it takes effect on the next analysis
      // without rebuilding the analyzer.
      if ( this.disabled || !this.optionsService.Value.EditorOptions.ShowDiagnostics )
        return;
      // Both branches run the same core; this one also times it and traces failures.
      if ( TraceUtility.TraceInformationEnabled )
      {
        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
          this.AnalyzeSemanticModelCore( analysisContext );
        }
        catch ( System.Runtime.InteropServices.COMException ex )
        {
          // Only the HRESULT named in the trace message below is swallowed; any other COM error
          // propagates.
          if ( ex.HResult != -2147417856 )
            throw;
          TraceUtility.TraceInformation( "Semantic analysis failed. Exception from HRESULT: 0x80010100 (RPC_E_SYS_CALL_FAILED) ignored." );
        }
        catch ( Exception )
        {
          // The failure is logged, then rethrown with its original stack.
          TraceUtility.TraceWarning( "Semantic analysis failed" );
          throw;
        }
        finally
        {
          // The elapsed time is logged even when the analysis threw.
          stopwatch.Stop();
          TraceUtility.TraceInformation( "Semantic analysis time {0}", (object) stopwatch.Elapsed );
        }
      }
      else
      {
        try
        {
          this.AnalyzeSemanticModelCore( analysisContext );
        }
        catch ( System.Runtime.InteropServices.COMException ex )
        {
          // Same filter as above, without tracing.
          if ( ex.HResult != -2147417856 )
            throw;
        }
      }
    }

    private void AnalyzeSemanticModelCore( SemanticModelAnalysisContext analysisContext )
    {
      // The cache lives for one file's analysis and is disposed when this method exits, including
      // on the early returns.
      using ( QuickActionEvaluationCache cache = new QuickActionEvaluationCache( string.Format( "diagnostic AnalyzeSemanticModel for {0}", (object) analysisContext.SemanticModel.SyntaxTree.FilePath ) ) )
      {
        // The options object's Workspace property is read through reflection. Analysis continues
        // only when it is the same instance as the imported Visual Studio workspace and the file
        // path is rooted.
        Workspace workspace = (Workspace) analysisContext.Options.GetType().GetProperty( "Workspace" ).GetValue( (object) analysisContext.Options );
        if ( !Path.IsPathRooted( analysisContext.SemanticModel.SyntaxTree.FilePath ) || (object) workspace != (object) this.workspace )
          return;
        Microsoft.CodeAnalysis.Project project = this.FindProject( analysisContext );
        if ( (object) project == null )
          return;
        // Projects for which the extension reports the library as not installed are skipped with a
        // trace message.
        if ( !project.IsPostSharpInstalled() )
        {
          TraceUtility.TraceInformation( "Skipping diagnostic analysis, PostSharp is not installed in project {0}", (object) project.Name );
          return;
        }
        IRoslynLanguageAdapter roslynLanguageAdapter = RoslynLanguageAdapterFactory.Create( analysisContext.SemanticModel.Language );
        // Generated files, as judged by the language adapter from the path, are skipped.
        if ( analysisContext.SemanticModel.SyntaxTree.FilePath == null || roslynLanguageAdapter.IsGeneratedFile( analysisContext.SemanticModel.SyntaxTree.FilePath ) )
          return;
        Document document = project.GetDocument( analysisContext.SemanticModel.SyntaxTree );
        if ( (object) document == null )
        {
          TraceUtility.TraceInformation( "Cannot retrieve document." );
        }
        else
        {
          // This list is shared: the context exposes it to AnalyzeSymbol, which appends to it
          // during the walk below.
          List<DiagnosticInfo> diagnostics = new List<DiagnosticInfo>();
          PostSharpDiagnosticAnalyzer.SemanticModelContext context = PostSharpDiagnosticAnalyzer.SemanticModelContext.Create( analysisContext.SemanticModel, project, roslynLanguageAdapter, diagnostics, document, this.contextFactory );
          if ( context == null )
            TraceUtility.TraceInformation( "Cannot create SemanticModelContext." );
          else
          {
            // Walks from the root, so every node in the file is considered.
            new PostSharpDiagnosticAnalyzer.MySyntaxWalker( this, context, analysisContext.CancellationToken, cache ).Visit( analysisContext.SemanticModel.SyntaxTree.GetRoot( analysisContext.CancellationToken ) );
            foreach ( DiagnosticInfo diagnosticInfo in diagnostics )
              analysisContext.ReportDiagnostic( diagnosticInfo.Diagnostic );
            // The hub receives this file's full result list, even when it is empty.
            this.diagnosticHub.SetDiagnostics( analysisContext.SemanticModel, (IList<DiagnosticInfo>) diagnostics );
          }
        }
      }
    }

    /// <summary>
    /// Returns the first project in the current solution whose assembly name equals the
    /// compilation's, or null when none matches or there is no solution. If several projects share
    /// an assembly name, the first one in enumeration order wins.
    /// </summary>
    private Microsoft.CodeAnalysis.Project FindProject( SemanticModelAnalysisContext analysisContext )
    {
      if ( this.workspace.CurrentSolution != null )
      {
        foreach ( Microsoft.CodeAnalysis.Project project in this.workspace.CurrentSolution.Projects )
        {
          if ( project.AssemblyName == analysisContext.SemanticModel.Compilation.AssemblyName )
            return project;
        }
      }
      return (Microsoft.CodeAnalysis.Project) null;
    }

    /// <summary>
    /// Per-file bundle of everything AnalyzeSymbol needs. Create sets every property and then
    /// freezes the object, so the setters are only used during construction.
    /// </summary>
    [Freezable]
    private class SemanticModelContext
    {
      [Reference]
      public SemanticModel SemanticModel { get; private set; }

      [Reference]
      public Microsoft.CodeAnalysis.Project Project { get; private set; }

      [Reference]
      public IList<DiagnosticInfo> DiagnosticInstances { get; private set; }

      [Reference]
      public IRoslynLanguageAdapter LanguageAdapter { get; private set; }

      [Reference]
      public IVsHierarchy Hierarchy { get; private set; }

      [Reference]
      public EnvDTE.Project DteProject { get; private set; }

      [Reference]
      public EnvDTE.Solution DteSolution { get; private set; }

      /// <summary>
      /// The projects reported as importing this hierarchy's project, converted to DTE projects.
      /// </summary>
      [Reference]
      public System.Collections.Immutable.ImmutableList<EnvDTE.Project> TargetProjects { get; private set; }

      /// <summary>
      /// Resolves hierarchy, then DTE project, then solution, each from the one before. It returns
      /// null at the first link that is missing, after tracing which one it was.
      /// </summary>
      public static PostSharpDiagnosticAnalyzer.SemanticModelContext Create(
        SemanticModel semanticModel,
        Microsoft.CodeAnalysis.Project project,
        IRoslynLanguageAdapter languageAdapter,
        List<DiagnosticInfo> diagnostics,
        Document document,
        RoslynContextFactory roslynContextFactory )
      {
        PostSharpDiagnosticAnalyzer.SemanticModelContext diagnosticAnalyzerContext = new PostSharpDiagnosticAnalyzer.SemanticModelContext()
        {
          SemanticModel = semanticModel,
          Project = project,
          LanguageAdapter = languageAdapter,
          DiagnosticInstances = (IList<DiagnosticInfo>) diagnostics
        };
        diagnosticAnalyzerContext.Hierarchy = roslynContextFactory.GetHierarchy( document );
        if ( diagnosticAnalyzerContext.Hierarchy == null )
        {
          TraceUtility.TraceInformation( "Cannot retrieve hierarchy" );
          return (PostSharpDiagnosticAnalyzer.SemanticModelContext) null;
        }
        diagnosticAnalyzerContext.DteProject = diagnosticAnalyzerContext.Hierarchy.ToDteProject();
        if ( diagnosticAnalyzerContext.DteProject == null || diagnosticAnalyzerContext.DteProject.DTE == null )
        {
          TraceUtility.TraceInformation( "Cannot retrieve project" );
          return (PostSharpDiagnosticAnalyzer.SemanticModelContext) null;
        }
        diagnosticAnalyzerContext.DteSolution = diagnosticAnalyzerContext.DteProject.DTE.Solution;
        if ( diagnosticAnalyzerContext.DteSolution == null )
        {
          TraceUtility.TraceInformation( "Cannot retrieve solution" );
          return (PostSharpDiagnosticAnalyzer.SemanticModelContext) null;
        }
        diagnosticAnalyzerContext.TargetProjects = System.Collections.Immutable.ImmutableList.ToImmutableList<EnvDTE.Project>( (IEnumerable<EnvDTE.Project>) diagnosticAnalyzerContext.Hierarchy.GetImportingProjects().ToDteProjects() );
        ( (IFreezable) diagnosticAnalyzerContext ).Freeze();
        return diagnosticAnalyzerContext;
      }
    }

    /// <summary>
    /// One walker is created per file analysis and used on a single thread.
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
      private readonly PostSharpDiagnosticAnalyzer.SemanticModelContext semanticModelContext;

      public MySyntaxWalker(
        PostSharpDiagnosticAnalyzer parent,
        PostSharpDiagnosticAnalyzer.SemanticModelContext semanticModelContext,
        CancellationToken cancellationToken,
        QuickActionEvaluationCache cache ) : base( SyntaxWalkerDepth.Node )
      {
        this.parent = parent;
        this.semanticModelContext = semanticModelContext;
        this.cancellationToken = cancellationToken;
        this.quickActionCache = cache;
      }

      public override void Visit( SyntaxNode node )
      {
        if ( (object) node == null )
          return;
        // Nodes for which the adapter returns no symbol are not analyzed, but their children still
        // are.
        ISymbol symbol = this.semanticModelContext.LanguageAdapter.ToSymbol( node, this.semanticModelContext.SemanticModel, false, this.cancellationToken );
        if ( (object) symbol != null )
          this.parent.AnalyzeSymbol( symbol, node, this.semanticModelContext, this.cancellationToken, this.quickActionCache );
        // The base call recurses into the children, so each node is analyzed before its
        // descendants.
        base.Visit( node );
      }
    }
  }
}
