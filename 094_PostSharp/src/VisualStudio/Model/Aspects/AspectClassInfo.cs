/*
 * Represents an aspect class within a solution, with the aspect instances created from it and the
 * advices it provides. AspectClassInfoCollection indexes such classes by their declaration. An
 * AspectClassInfo drops itself from its solution's AspectClasses in Unload, which
 * AspectInstanceInfo calls once the class has no instances left.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
  [DebuggerTypeProxy( typeof( EnumerableViewer<AspectClassInfo> ) )]
  public class AspectClassInfoCollection : ConcurrentKeyedCollection<DeclarationInfo, AspectClassInfo>
  {
    protected override DeclarationInfo GetKeyForItem(AspectClassInfo item)
    {
      return item.AspectClassDeclaration;
    }

    /// <summary>
    /// Compares by declaration key only, so a different AspectClassInfo object for the same
    /// declaration counts as present.
    /// </summary>
    public bool ContainsSameKey(AspectClassInfo item)
    {
      return this.Contains(GetKeyForItem(item));
    }

    /// <summary>
    /// Looks the class up by declaration and yields null when it is not registered.
    /// </summary>
    public AspectClassInfo this[DeclarationInfo aspectClass]
    {
      get 
      {
        if (Dictionary == null)
          return null;

        AspectClassInfo _aspectClass;
        Dictionary.TryGetValue(aspectClass, out _aspectClass);

        return _aspectClass;
      }
    }    
  }

  public class AspectClassInfo
  {
    private readonly AspectInstanceInfoCollection instances = new AspectInstanceInfoCollection();
    private readonly AdviceInfoCollection advices = new AdviceInfoCollection();
      
    public AspectClassInfo(SolutionInfo solution, DeclarationInfo declaration)
    {
      Solution = solution;
      AspectClassDeclaration = declaration;
    }

    [Browsable( false )]
    public AspectInstanceInfoCollection Instances
    {
      get { return instances; }
    }

    public SolutionInfo Solution { get; private set; }

    public DeclarationInfo AspectClassDeclaration { get; private set; }

    public AdviceInfoCollection Advices
    {
      get { return this.advices; }
    }

    public override string ToString()
    {
      return "AspectClass:" + AspectClassDeclaration.ToString();
    }

    /// <summary>
    /// Instances and Advices stay untouched; the class only leaves the solution-wide collection.
    /// </summary>
    internal void Unload()
    {
      this.Solution.AspectClasses.Remove( this );
    }
  }
}
