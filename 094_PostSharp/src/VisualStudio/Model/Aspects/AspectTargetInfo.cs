/*
 * Records that an aspect instance applies to one target declaration, and keeps the join points
 * produced there. AspectTargetInfoCollection keys targets by that declaration, so an instance
 * holds at most one target per declaration. As an IAspectReference, a target reports the aspect
 * class declaration as its advice, always counts as a transformation, and has a null semantic.
 */
using System.Diagnostics;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
  [DebuggerTypeProxy( typeof( EnumerableViewer<AspectTargetInfo>))]
  public class AspectTargetInfoCollection : ConcurrentKeyedCollection<DeclarationInfo,AspectTargetInfo>
  {
    protected override DeclarationInfo GetKeyForItem(AspectTargetInfo item)
    {
      return item.TargetDeclaration;
    }

  }

  public class AspectTargetInfo : IAspectReference
  {
    private readonly JoinPointInfoCollection joinPoints = new JoinPointInfoCollection();

    public AspectTargetInfo(AspectInstanceInfo aspectInstance, DeclarationInfo targetDeclaration)
    {
      AspectInstance = aspectInstance;
      TargetDeclaration = targetDeclaration;
    }

    #region Public Properties

    public JoinPointInfoCollection JoinPoints
    {
      get { return joinPoints; }
    }

    public AspectClassInfo AspectClass
    {
      get { return AspectInstance.AspectClass; }
    }

    public AspectInstanceInfo AspectInstance { get; private set; }

    public AspectTargetInfo AspectTarget
    {
      get { return this; }
    }

    DeclarationInfo IAspectReference.AdviceDeclaration
    {
      get { return AspectClass.AspectClassDeclaration; }
    }

    bool IAspectReference.IsTransformation
    {
      get { return true; }
    }

    string IAspectReference.Semantic
    {
      get { return null; }
    }

    public int LinesOfCodeAvoided { get; set; }

    public DeclarationInfo TargetDeclaration { get; private set; }

    #endregion


    #region Public Methods

    /// <summary>
    /// Unloads upward first: removing the last target unloads the instance, and that can unload its
    /// class. Then each join point detaches from its advice and from the solution. Finally the
    /// target itself leaves the solution's aspect references. The joinPoints collection itself is
    /// not cleared.
    /// </summary>
    internal void Unload()
    {
      AspectInstance.Targets.Remove(this);
      if (AspectInstance.Targets.Count == 0)
      {
        AspectInstance.Unload();
      }

      foreach (JoinPointInfo joinPoint in joinPoints)
      {
        joinPoint.Unload();
      }

      AspectClass.Solution.RemoveAspectReference(this);
    }

    public override string ToString()
    {
      return "AspectTarget:" + AspectClass.AspectClassDeclaration.ToString();
    }

    #endregion
  }
}
