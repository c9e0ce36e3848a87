/*
 * Records one place where an advice is applied on behalf of an aspect target, with its ordinal,
 * semantic, description and lines of code avoided. JoinPointInfoCollection keys each join point by
 * the object itself. Because JoinPointInfo doesn't override equality, membership is by reference.
 * Unloading a join point removes it from its advice and from the solution, and unloads the advice
 * too when this was its last join point.
 */
using System.Diagnostics;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Model.Aspects
{
  [DebuggerTypeProxy( typeof( EnumerableViewer<JoinPointInfo>))]
  public class JoinPointInfoCollection : ConcurrentKeyedCollection<JoinPointInfo,JoinPointInfo>
  {
    protected override JoinPointInfo GetKeyForItem(JoinPointInfo item)
    {
      return item;
    }
  }

  public class JoinPointInfo : IAspectReference
  {
    DeclarationInfo IAspectReference.TargetDeclaration
    {
      get { return this.TargetDeclaration; }
    }

    /// <summary>
    /// Unlike AspectTargetInfo, this reports the real advice declaration, not the aspect class
    /// declaration.
    /// </summary>
    DeclarationInfo IAspectReference.AdviceDeclaration
    {
      get { return Advice.AdviceDeclaration; }
    }

    /// <summary>
    /// Reached through AspectTarget, so ToString and Unload need a non-null target.
    /// </summary>
    public AspectClassInfo AspectClass
    {
      get { return AspectTarget.AspectClass; }
    }

    bool IAspectReference.IsTransformation
    {
      get { return true; }
    }

    #region Public Properties

    public AspectTargetInfo AspectTarget { get; private set; }

    public DeclarationInfo TargetDeclaration { get; private set; }

    public AdviceInfo Advice { get; private set; }

    public int Ordinal { get; private set; }

    public string Semantic { get; private set; }

    public string Description { get; private set; }

    public int LinesOfCodeAvoided { get; private set; }

    #endregion

    #region Constructor

    public JoinPointInfo(AspectTargetInfo aspectTarget, [Required]DeclarationInfo advisedDeclaration, AdviceInfo advice, int ordinal,
      string semantic, string description, int linesOfCodeAvoided)
    {
      this.AspectTarget = aspectTarget;
      this.TargetDeclaration = advisedDeclaration;
      this.Advice = advice;
      this.Ordinal = ordinal;
      this.Semantic = semantic;
      this.LinesOfCodeAvoided = linesOfCodeAvoided;
      // A null description becomes an empty string, so Description is never null.
      this.Description = description ?? "";
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Uses RemoveKey with the join point itself as the key. The AspectTarget's JoinPoints
    /// collection is not touched here.
    /// </summary>
    internal void Unload()
    {
      Advice.JoinPoints.RemoveKey(this);

      if (Advice.JoinPoints.Count == 0)
      {
        Advice.Unload();
      }

      AspectClass.Solution.RemoveAspectReference(this);
    }

    public override string ToString()
    {
      return string.Format("JoinPoint Aspect={0}, Target={1}, Description={2}", AspectClass.AspectClassDeclaration.ToString(),
        TargetDeclaration.ToString(), Description);
    }

    #endregion
  }
}
