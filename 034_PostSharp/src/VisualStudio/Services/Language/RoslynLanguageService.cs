/*
 * Maps Roslyn language names, project files and language GUIDs to language adapters, and runs a
 * chain of code enhancers over the workspace's solution. Static lookups take the language name
 * from a syntax node, symbol, context or code element and return the C# or Visual Basic singleton
 * adapter. Instance lookups find the matching Roslyn project in the workspace's current solution,
 * then read the adapter dictionaries. Rewriting passes an immutable Solution through each enhancer
 * in turn, then applies the result on the main thread and returns to the scheduler captured at the
 * start.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Language.CSharp;
using PostSharp.VisualStudio.Services.Language.Utilities;
using PostSharp.VisualStudio.Services.Language.VisualBasic;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Language
{
  [Immutable]
  internal partial class RoslynLanguageService : BaseLanguageService
  {
    /// <summary>
    /// Keyed by language GUID; a GUID with no entry makes the lookup log a warning and return null.
    /// </summary>
    [Child] private AdvisableDictionary<Guid, ILanguageAdapter> languageAdaptersByGuid;

    /// <summary>
    /// Keyed by Roslyn language name, which is matched against Project.Language.
    /// </summary>
    [Child] private AdvisableDictionary<string, ILanguageAdapter> languageAdaptersByRoslynName;

    private static readonly ImmutableArray<string> supportedSourceCodeFileExtensions =
      ImmutableArray.Create("*.cs", "*.vb");

    /// <summary>
    /// The comparer ignores case, so ".CSPROJ" maps to C# just as ".csproj" does.
    /// </summary>
    private static readonly ImmutableDictionary<string, string> supportedProjectFileExtensions = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase) { { ".csproj", CSharpLanguageAdapter.RoslynName }, { ".vbproj", VisualBasicLanguageAdapter.RoslynName } }.ToImmutableDictionary();

    [Reference] public override ILanguageAdapter DefaultLanguageAdapter { get; } = CSharpLanguageAdapter.Instance;

    public static RoslynLanguageAdapter GetLanguageAdapter(SyntaxNode node)
    {
      return GetLanguageAdapter(node.Language);
    }

    public static RoslynLanguageAdapter GetLanguageAdapter(ISymbol symbol)
    {
      return GetLanguageAdapter(symbol.Language);
    }

    /// <summary>
    /// The syntax node is checked first, then the symbol, then the semantic model; if all three are
    /// null, no language can be found and the method throws.
    /// </summary>
    public static RoslynLanguageAdapter GetLanguageAdapter(RoslynContext context)
    {
      if (context.SyntaxNode != null)
      {
        return GetLanguageAdapter(context.SyntaxNode.Language);
      }
      if (context.Symbol != null)
      {
        return GetLanguageAdapter(context.Symbol.Language);
      }
      if (context.SemanticModel != null)
      {
        return GetLanguageAdapter(context.SemanticModel.Language);
      }
      throw new InvalidOperationException("Cannot identify language.");
    }

    public static RoslynLanguageAdapter GetLanguageAdapter(RoslynCodeElement codeElement)
    {
      return GetLanguageAdapter(codeElement.Language);
    }

    /// <summary>
    /// Names must match the Roslyn names exactly; a project in any other language throws
    /// ArgumentException instead of returning null.
    /// </summary>
    public static RoslynLanguageAdapter GetLanguageAdapter(string languageName)
    {
      switch (languageName)
      {
        case CSharpLanguageAdapter.RoslynName:
          return CSharpLanguageAdapter.Instance;
        case VisualBasicLanguageAdapter.RoslynName:
          return VisualBasicLanguageAdapter.Instance;
      }
      throw new ArgumentException($"{languageName} language is not supported.", nameof(languageName));
    }

    [Reference]
    private VisualStudioWorkspace workspace { get; set; }

    public override ILanguageAdapter GetLanguageAdapter(DeclarationInfo declaration)
    {
      ILanguageAdapter result;
      
      Solution solution = this.workspace.CurrentSolution;
      if ( solution == null )
      {
        TraceUtility.TraceWarning( "No current solution." );
        return null;
      }

      // Projects are matched by comparing their assembly name with the declaration's assembly full
      // name; if several match, the first wins, and if none match, the result is null.
      Project project = solution.Projects.FirstOrDefault(p => p.AssemblyName == declaration.Assembly.FullName);

      if (project != null)
      {
        result = this.GetLanguageAdapter(project);
      }
      else
      {
        return null;
      }

      return result;

    }

    public override ILanguageAdapter GetLanguageAdapter(PsProjectInfo project)
    {
      if (project == null)
      {
        return null;
      }

      // The match is by project display name, and the first project with that name is used.
      Project roslynProject = this.workspace.CurrentSolution.Projects.FirstOrDefault( p => p.Name == project.Name );

      return this.GetLanguageAdapter( roslynProject );
    }

    private ILanguageAdapter GetLanguageAdapter(Project project)
    {
      if (project == null)
      {
        return null;
      }

      ILanguageAdapter adapter;
      // On a miss, adapter keeps its default null, so the caller gets null after the warning.
      if (!languageAdaptersByRoslynName.TryGetValue(project.Language, out adapter))
      {
        TraceUtility.TraceWarning("No adapter registered for language '{0}'.", project.Language);

      }

      return adapter;
    }

    public override ILanguageAdapter GetLanguageAdapter(Guid languageGuid)
    {
      ILanguageAdapter adapter;
      if (!languageAdaptersByGuid.TryGetValue(languageGuid, out adapter))
      {
        TraceUtility.TraceWarning("No adapter registered for language '{0}'.", languageGuid);

      }

      return adapter;
    }

    protected override ImmutableDictionary<string, string> SupportedProjectFileExtensions
    {
      get { return supportedProjectFileExtensions; }
    }

    protected override ImmutableArray<string> SupportedSourceCodeFileExtensions
    {
      get { return supportedSourceCodeFileExtensions; }
    }

    public override async ValueTask ApplyCodeRewritesAsync(IEnumerable<ICodeEnhancer> rewriters, CancellationToken cancellationToken )
    {
      // The current scheduler is captured before any await, so the method can return to it after
      // the main-thread switch.
      var projectScheduler = TaskScheduler.Current;
      Solution solution = await this.TransformSolutionAsync(rewriters, cancellationToken);

      if (solution != null)
      {
        // The switch is needed because TryApplyChanges runs on the Visual Studio UI thread, and
        // TransformSolutionAsync may finish on a pool thread.
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
        this.workspace.TryApplyChanges(solution);
        await projectScheduler;
      }
    }

    public async ValueTask<Solution> TransformSolutionAsync(IEnumerable<ICodeEnhancer> rewriters, CancellationToken cancellationToken)
    {
      Solution solution = this.workspace.CurrentSolution;
      if (solution == null)
      {
        TraceUtility.TraceInformation("Cannot add attribute, no current solution.");
        return null;
      }

      // Each element is cast to IRoslynCodeEnhancer, so an enhancer that doesn't implement it
      // throws InvalidCastException. Each rewriter gets the previous one's output, so order
      // matters. An empty sequence returns the current solution unchanged.
      foreach (IRoslynCodeEnhancer rewriter in rewriters)
      {
        cancellationToken.ThrowIfCancellationRequested();
        // ConfigureAwait(false) lets the continuation run on any thread; callers that need a
        // particular thread must switch to it themselves.
        solution = await rewriter.RewriteAsync(solution, cancellationToken).ConfigureAwait(false);
      }

      return solution;
    }

  }
}
