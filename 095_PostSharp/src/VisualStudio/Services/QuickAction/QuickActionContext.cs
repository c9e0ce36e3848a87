/*
 * Describes an immutable context for a quick action at one of three scopes: a code declaration, a
 * project, or the whole solution. Each protected constructor fills only the properties of its
 * scope and sets ContextKind, leaving the others null or as empty lists. Equality and hashing use
 * the declaration kind, the context kind and the code element's full name, compared ordinally.
 */
using System;
using System.Collections.Immutable;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.QuickAction
{
  [Immutable]
  abstract public class QuickActionContext : IEquatable<QuickActionContext>
  {
    /// <summary>
    /// Only declaration contexts get a code element and a cache; both stay null for project and
    /// solution contexts.
    /// </summary>
    protected QuickActionContext( MulticastTargets declarationKind, [Required] ICodeElement codeElement, QuickActionEvaluationCache cache )
    {
      Cache = cache;
      this.CodeElement = codeElement;
      this.DeclarationKind = declarationKind;
      this.ContextKind = QuickActionContextKind.Declaration;
    }
    
    protected QuickActionContext( [Required] ProjectInfo projectInfo )
    {
      this.Hierarchy = projectInfo.VsHierarchy;
      this.Solution = projectInfo.Solution;
      this.TargetProjects = projectInfo.TargetProjects;
      this.TargetProjectInfos = projectInfo.TargetProjectInfos;
      this.ContextKind = QuickActionContextKind.Project;
      // Project and solution contexts always use Assembly as their declaration kind.
      this.DeclarationKind = MulticastTargets.Assembly;
    }
    
    protected QuickActionContext( [Required] EnvDTE.Solution solution )
    {
      this.Solution = solution;
      this.ContextKind = QuickActionContextKind.Solution;
      this.DeclarationKind = MulticastTargets.Assembly;
    }

    [Reference]
    public ICodeElement CodeElement { get; }

    public QuickActionContextKind ContextKind { get; }

    /// <summary>
    /// A context counts as shared when it targets more than one project, e.g. two projects give
    /// true and one gives false.
    /// </summary>
    public bool IsSharedProject => TargetProjects.Count > 1;

    [Reference]
    public Microsoft.VisualStudio.Shell.Interop.IVsHierarchy Hierarchy { get; }

    [Reference]
    public EnvDTE.Solution Solution { get; }

    public MulticastTargets DeclarationKind { get; }

    [Reference]
    public ImmutableList<EnvDTE.Project> TargetProjects { get; } = ImmutableList<EnvDTE.Project>.Empty;

    [Reference]
    internal ImmutableList<QuickActionContextProjectInfo> TargetProjectInfos { get; } = ImmutableList<QuickActionContextProjectInfo>.Empty;

    [Reference]
    public QuickActionEvaluationCache Cache { get; }

    #region IEquatable<QuickActionContext>

    public bool Equals(QuickActionContext other)
    {
      if (other == null)
        return false;
      if (this.DeclarationKind != other.DeclarationKind || this.ContextKind != other.ContextKind)
        return false;
      // Without a code element on both sides the result is false, so project and solution contexts
      // never compare equal, not even to themselves.
      if (this.CodeElement == null || other.CodeElement == null) return false;
      return this.CodeElement.FullName.Equals(other.CodeElement.FullName, StringComparison.Ordinal);
    }

    public override bool Equals(object obj)
    {
      if (obj == null)
        return false;

      QuickActionContext context = obj as QuickActionContext;
      if (context == null)
        return false;
      return Equals(context);
    }

    public override int GetHashCode()
    {
      int hash = 17;
      hash = hash * 23 + DeclarationKind.GetHashCode();
      hash = hash * 23 + ContextKind.GetHashCode();

      // The full name is mixed in only when present; contexts that are equal always have one,
      // which keeps hashing consistent with Equals.
      if (this.CodeElement != null)
        hash = hash * 23 + this.CodeElement.FullName.GetHashCode();

      return hash;
    }

    #endregion
  }
}
