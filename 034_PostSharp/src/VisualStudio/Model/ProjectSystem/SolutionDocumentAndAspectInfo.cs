/*
 * Holds the in-memory model of a loaded solution: ids for shared-items imports, an index of aspect
 * references, editor handles for each open document, and aspect and advice records with their
 * keyed collections. PsSolutionInfo owns the aspect, advice, project and project-target
 * collections. It also files each IAspectReference under its project target id and target
 * declaration full name in a concurrent dictionary, which FindAspectReferences reads. AspectInfo
 * and AdviceInfo point back into these collections, and their Unload methods detach them: an
 * aspect removes itself from its solution, and an advice removes itself from each aspect in its
 * own Aspects collection. PsDocumentInfo is built on the UI thread from a window frame and ties an
 * editor view to its PsProjectInfo.
 */
namespace PostSharp.VisualStudio.Model.ProjectSystem
{
  using System;
  using Patterns.Model;

  /// <summary>
  /// Identifies a shared-items import by its path, lowercased with the invariant culture so paths
  /// that differ only in letter case compare equal, e.g. "C:\Lib\A.projitems" and
  /// "c:\lib\a.projitems". A default instance has a null id.
  /// </summary>
  public struct PsSharedItemsImportId : IEquatable<PsSharedItemsImportId>
  {
    private readonly string id;
    /// <summary>
    /// The path must not be null, since ToLowerInvariant is called on it directly.
    /// </summary>
    public PsSharedItemsImportId(string sharedItemsImportPath)
    {
      this.id = sharedItemsImportPath.ToLowerInvariant();
    }
    /// <summary>
    /// True only for a default instance, because the constructor always stores a non-null string.
    /// </summary>
    [SafeForDependencyAnalysis]
    public bool IsNull => this.id == null;
    public override string ToString()
    {
      // A null id prints as the text "null".
      return this.id ?? "null";
    }

    public bool Equals(PsSharedItemsImportId other)
    {
      // Ordinal comparison of the already-lowercased ids; two null ids are equal.
      return string.Equals(this.id, other.id);
    }
    public override bool Equals(object obj)
    {
      // Comparing with a null object counts as equal when this id is null, so a default instance
      // equals null.
      if (ReferenceEquals(null, obj))
      {
        return this.IsNull;
      }
      return obj is PsSharedItemsImportId id && this.Equals(id);
    }

    public override int GetHashCode()
    {
      // A null id hashes to 0, which agrees with two null ids being equal.
      return this.id == null ? 0 : this.id.GetHashCode();
    }

    public static bool operator ==(PsSharedItemsImportId left, PsSharedItemsImportId right)
    {
      return left.Equals(right);
    }

    public static bool operator !=(PsSharedItemsImportId left, PsSharedItemsImportId right)
    {
      return !left.Equals(right);
    }
  }
}
namespace PostSharp.VisualStudio.Model.ProjectSystem
{
  using Aspects;
  using EnvDTE;
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;

  public class PsSolutionInfo : IFindAspectReferences
  {
    /// <summary>
    /// Maps a (project target, declaration full name) pair to the aspect references that target
    /// that declaration. It is concurrent, so adds, removes and lookups may come from several
    /// threads.
    /// </summary>
    private readonly ConcurrentDictionary<AspectReferenceKey, AspectReferenceCollection> aspectReferences = new ConcurrentDictionary<AspectReferenceKey, AspectReferenceCollection>();
    /// <summary>
    /// Random for each instance and used only by ToString, to tell solution instances apart in
    /// traces.
    /// </summary>
    private readonly Guid guid = Guid.NewGuid();

    public Solution DteSolution { get; }

    public ProjectTargetInfoCollection ProjectTargets { get; } = new ProjectTargetInfoCollection();

    public ProjectInfoCollection Projects { get; } = new ProjectInfoCollection();

    public AspectInfoCollection Aspects { get; } = new AspectInfoCollection();

    public AdviceInfoCollection Advices { get; } = new AdviceInfoCollection();

    public PsSolutionInfo(Solution dteSolution)
    {
      this.DteSolution = dteSolution;
    }
    /// <summary>
    /// Clears advices, aspects, project targets and projects; the aspect-reference index is not
    /// touched here.
    /// </summary>
    public void Reset()
    {
      this.Advices.Clear();
      this.Aspects.Clear();
      this.ProjectTargets.Clear();
      this.Projects.Clear();
    }
    internal void AddAspectReference(IAspectReference aspectReference)
    {
      var projectId = aspectReference.TargetDeclaration.Assembly.ProjectId;
      var declarationFullName = aspectReference.TargetDeclaration.FullName;
      // References with no project id, or with a null or empty declaration name, cannot form a key
      // and are ignored.
      if (projectId.IsNull || string.IsNullOrEmpty(declarationFullName))
        return;
      // GetOrAdd creates an empty collection the first time a key is seen, then the reference is
      // appended to whichever collection the dictionary holds.
      this.aspectReferences.GetOrAdd(new AspectReferenceKey(projectId, declarationFullName), _ => new AspectReferenceCollection()).Add(aspectReference);
    }

    internal void RemoveAspectReference(IAspectReference aspectReference)
    {
      var projectId = aspectReference.TargetDeclaration.Assembly.ProjectId;
      var declarationFullName = aspectReference.TargetDeclaration.FullName;
      // A reference with no project id or with a blank name has no key, so nothing is removed.
      if (projectId.IsNull || string.IsNullOrWhiteSpace(declarationFullName))
        return;
      var key = new AspectReferenceKey(projectId, declarationFullName);
      AspectReferenceCollection collection;
      if (this.aspectReferences.TryGetValue(key, out collection))
      {
        collection.Remove(aspectReference);
        // An emptied collection is dropped from the index, so a later lookup of that key returns
        // the empty array rather than an empty stored collection.
        if (collection.Count == 0)
          this.aspectReferences.TryRemove(key, out var _);
      }
    }

    /// <summary>
    /// Returns the stored collection itself, so later adds and removes for that key show through in
    /// the returned list. A blank name or an unknown key returns the shared empty array.
    /// </summary>
    public IList<IAspectReference> FindAspectReferences(PsProjectTargetId projectId, string targetFullName)
    {
      AspectReferenceCollection collection = null;
      if (!string.IsNullOrWhiteSpace(targetFullName))
      {
        AspectReferenceKey key = new AspectReferenceKey(projectId, targetFullName);
        this.aspectReferences.TryGetValue(key, out collection);
      }
      return (IList<IAspectReference>)collection ?? Array.Empty<IAspectReference>();
    }
    public override string ToString() => "SolutionInfo: " + this.guid.ToString();

    /// <summary>
    /// Composite dictionary key. Two keys are equal when their project target ids are equal by ==
    /// and their declaration names match exactly, with an ordinal, case-sensitive comparison.
    /// </summary>
    private struct AspectReferenceKey : IEquatable<AspectReferenceKey>
    {
      private readonly PsProjectTargetId projectId;
      private readonly string declarationFullName;

      public AspectReferenceKey([Patterns.Contracts.Required] PsProjectTargetId projectId, [Patterns.Contracts.Required] string declarationFullName)
      {
        this.projectId = projectId;
        this.declarationFullName = declarationFullName;
      }

      public override bool Equals(object obj)
        => obj is AspectReferenceKey key && this.Equals(key);

      public bool Equals(AspectReferenceKey other)
        => this.projectId == other.projectId && this.declarationFullName == other.declarationFullName;

      /// <summary>
      /// The hash is built from both fields so that it agrees with Equals.
      /// </summary>
      public override int GetHashCode()
        => Common.Utils.HashCodeHelper.Combine(this.projectId, this.declarationFullName);

      public override string ToString()
        => this.declarationFullName + "@" + this.projectId.ToString();
    }
  }
}
namespace PostSharp.VisualStudio.Model.ProjectSystem
{
  using System;
  using Microsoft.VisualStudio;
  using Microsoft.VisualStudio.Editor;
  using Microsoft.VisualStudio.Shell;
  using Microsoft.VisualStudio.Shell.Interop;
  using Microsoft.VisualStudio.Text;
  using Microsoft.VisualStudio.Text.Editor;
  using Microsoft.VisualStudio.TextManager.Interop;
  using Patterns.Contracts;
  using Patterns.Model;
  using Patterns.Threading;
  using Services;
  using Services.Language;

  /// <summary>
  /// Editor handles for one open source document, together with its project and the cookie and path
  /// it was created with.
  /// </summary>
  [Immutable]
  public class PsDocumentInfo
  {
    [Reference]
    public readonly Lazy<IWpfTextView> WpfTextView;
    [Reference]
    public readonly Lazy<ITextBuffer> TextBuffer;

    [Reference]
    public IVsWindowFrame Frame { get; }

    [Reference]
    public EnvDTE.Window Window { get; }

    [Reference]
    public IVsTextLines VsTextBuffer { get; }

    [Reference]
    public IVsTextView VsTextView { get; }

    [Reference]
    public PsProjectInfo Project { get; }

    public string FileName { get; }

    public uint Cookie { get; }
    /// <summary>
    /// Must run on the UI thread. It walks the frame step by step (caption, document view, code
    /// window, primary text view, text buffer, DTE window, then the project in the workspace) and
    /// returns null as soon as any step fails. Callers must therefore treat null as a document that
    /// is not tracked.
    /// </summary>
    public static PsDocumentInfo CreateDocumentInfo([Required] IVsEditorAdaptersFactoryService editorAdaptersFactoryService, [Required] IVsWindowFrame frame, [Required] IVsHierarchy hierarchy, [Required] ILanguageService languageService, [Required] IWorkspaceService workspace, [Required] string path, uint cookie)
    {
      ThreadHelper.ThrowIfNotOnUIThread("CreateDocumentInfo");
      if (frame.GetProperty((int)__VSFPROPID.VSFPROPID_Caption, out var captionAsObject) == VSConstants.S_OK)
      {
        string caption = captionAsObject as string;
        // A non-string caption, or one the language service does not accept, means the document is
        // not a supported source file.
        if (caption == null || !languageService.IsSourceCodeFileCaptionSupported(caption))
          return null;

        object documentView;
        try
        {
          if (frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out documentView) != VSConstants.S_OK)
            return null;
        }
        catch (OutOfMemoryException)
        {
          // An OutOfMemoryException while fetching the document view is treated as having no view.
          return null;
        }

        IVsCodeWindow codeWindow = documentView as IVsCodeWindow;
        if (codeWindow == null)
          return null;
        IVsTextView vsTextView;
        try
        {
          if (codeWindow.GetPrimaryView(out vsTextView) != VSConstants.S_OK)
            return null;
        }
        catch (NullReferenceException)
        {
          // A NullReferenceException from GetPrimaryView is treated like a failed HRESULT.
          return null;
        }

        if (codeWindow.GetBuffer(out var vsTextLines) != VSConstants.S_OK)
          return null;

        if (vsTextLines == null)
          return null;

        // This frame property must yield an EnvDTE.Window; any non-zero result counts as failure.
        if (frame.GetProperty(-5003, out var windowObj) != 0)
          return null;

        EnvDTE.Window window = windowObj as EnvDTE.Window;
        if (window == null)
          return null;

        // Documents opened before the workspace has a solution are not tracked, and the caller
        // gets null.
        if (workspace.Solution == null)
        {
          Settings.TraceUtility.TraceWarning("The solution is not yet available.");
          return null;
        }

        // The project is looked up by the document's hierarchy; null means the workspace has no
        // model for that project.
        var projectInfo = workspace.Solution.Projects[hierarchy];
        if (projectInfo == null)
        {
          if (Settings.TraceUtility.TraceInformationEnabled)
          {
            Settings.TraceUtility.TraceWarning($"Project not found for document, {cookie}, {path}");
          }
          return null;
        }

        var documentInfo = new PsDocumentInfo(editorAdaptersFactoryService, frame, window, vsTextView, vsTextLines, projectInfo, path, cookie);
        if (Settings.TraceUtility.TraceInformationEnabled)
        {
          Settings.TraceUtility.TraceInformation($"DocumentInfo created, {cookie}, {path}");
        }

        return documentInfo;
      }

      // Reached when the caption property itself could not be read.
      return null;
    }
    protected PsDocumentInfo([Required] IVsEditorAdaptersFactoryService editorAdaptersFactoryService, [Required] IVsWindowFrame frame, [Required] EnvDTE.Window window, IVsTextView vsTextView, IVsTextLines vsTextLines, PsProjectInfo psProject, [Required] string fileName, uint cookie)
    {
      this.Project = psProject;
      this.Frame = frame;
      this.Window = window;
      this.FileName = fileName;
      this.Cookie = cookie;
      this.VsTextView = vsTextView;
      this.VsTextBuffer = vsTextLines;
      // The factory is captured so the WPF view and the document buffer are resolved only on first
      // access, not at construction.
      this.WpfTextView = new Lazy<IWpfTextView>(() => editorAdaptersFactoryService.GetWpfTextView(vsTextView));
      this.TextBuffer = new Lazy<ITextBuffer>(() => editorAdaptersFactoryService.GetDocumentBuffer(vsTextLines));
    }
  }
}
namespace PostSharp.VisualStudio.Model.Aspects
{
  using Code;

  /// <summary>
  /// Records one advice: its declaration, the aspects that use it and the join points it applies
  /// to.
  /// </summary>
  public class AdviceInfo
  {
    public DeclarationInfo AdviceDeclaration { get; private set; }
    public AspectInfoCollection Aspects { get; private set; }
    public JoinPointInfoCollection JoinPoints { get; private set; }

    public AdviceInfo(DeclarationInfo advisingDeclaration)
    {
      this.Aspects = new AspectInfoCollection();
      this.JoinPoints = new JoinPointInfoCollection();
      this.AdviceDeclaration = advisingDeclaration;
    }

    /// <summary>
    /// Removes this advice from the Advices collection of each aspect listed in Aspects; Aspects
    /// and JoinPoints themselves are left unchanged.
    /// </summary>
    internal void Unload()
    {
      foreach (var aspectClass in this.Aspects)
        aspectClass.Advices.Remove(this);
    }
    public override string ToString()
    {
      return "Advice:" + this.AdviceDeclaration.ToString();
    }
  }
}
namespace PostSharp.VisualStudio.Model.Aspects
{
  using Code;
  using Collections;

  /// <summary>
  /// Keyed by advice declaration, so lookups go by the declaration rather than by the AdviceInfo
  /// instance.
  /// </summary>
  public class AdviceInfoCollection : ConcurrentKeyedCollection<DeclarationInfo, AdviceInfo>
  {
    protected override DeclarationInfo GetKeyForItem(AdviceInfo item)
    {
      return item.AdviceDeclaration;
    }
  }
}
namespace PostSharp.VisualStudio.Model.Aspects
{
  using Code;
  using System.Diagnostics.CodeAnalysis;

  /// <summary>
  /// Exposes an annotation as an aspect reference. The annotation class plays the role of the
  /// advice declaration, the reference is never reported as a transformation, and its semantic is
  /// null.
  /// </summary>
  public class AnnotationInfo : IAspectReference
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="AnnotationInfo"/> class.
    /// </summary>
    public AnnotationInfo([Patterns.Contracts.Required] DeclarationInfo targetDeclaration, DeclarationInfo annotationClass, string arguments, string description, int linesOfCodeAvoided)
    {
      this.TargetDeclaration = targetDeclaration;
      this.AnnotationClass = annotationClass;
      this.Arguments = arguments;
      this.LinesOfCodeAvoided = linesOfCodeAvoided;
      this.Description = description;
    }

    public DeclarationInfo TargetDeclaration { get; private set; }

    DeclarationInfo IAspectReference.AdviceDeclaration => this.AnnotationClass;
    bool IAspectReference.IsTransformation => false;

    public DeclarationInfo AnnotationClass { get; private set; }

    public string Description { get; private set; }

    public string Arguments { get; private set; }

    public int LinesOfCodeAvoided { get; private set; }

    string IAspectReference.Semantic => null;
  }
}
namespace PostSharp.VisualStudio.Model.Aspects
{
  using Code;
  using Collections;
  using ProjectSystem;
  using System;
  using System.ComponentModel;
  using System.Diagnostics.CodeAnalysis;

  /// <summary>
  /// One aspect class in a solution, with its instances and the advices it provides; the solution
  /// reference is what Unload removes it from.
  /// </summary>
  public class AspectInfo
  {
    [Browsable(false)]
    public AspectInstanceInfoCollection Instances { get; } = new AspectInstanceInfoCollection();

    public AdviceInfoCollection Advices { get; } = new AdviceInfoCollection();

    public AspectInfo(PsSolutionInfo solution, DeclarationInfo declaration)
    {
      this.Solution = solution;
      this.AspectDeclaration = declaration;
    }

    public PsSolutionInfo Solution { get; }

    public DeclarationInfo AspectDeclaration { get; }

    public override string ToString()
    {
      return "AspectClass:" + this.AspectDeclaration.ToString();
    }
    /// <summary>
    /// Removes this aspect from its solution's Aspects collection; its Instances and Advices are
    /// left as they are.
    /// </summary>
    internal void Unload()
    {
      this.Solution.Aspects.Remove(this);
    }
  }
}
namespace PostSharp.VisualStudio.Model.Aspects
{
  using Code;
  using Collections;
  using System.Diagnostics;

  [DebuggerTypeProxy(typeof(EnumerableViewer<AspectInfo>))]
  public class AspectInfoCollection : ConcurrentKeyedCollection<DeclarationInfo, AspectInfo>
  {
    protected override DeclarationInfo GetKeyForItem(AspectInfo item)
    {
      return item.AspectDeclaration;
    }

    /// <summary>
    /// True when any stored aspect has the same declaration, even if that is a different AspectInfo
    /// instance.
    /// </summary>
    public bool ContainsSameKey(AspectInfo item)
    {
      return this.Contains(this.GetKeyForItem(item));
    }
  }
}
