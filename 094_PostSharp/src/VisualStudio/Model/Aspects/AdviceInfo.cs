/*
 * Models one advice, keyed by the declaration that provides it, along with the aspect classes that
 * contribute it and the join points it advises. AdviceInfoCollection indexes advices by that
 * declaration. AdviceInfo.Unload detaches the advice from each aspect class that lists it.
 */
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
  public class AdviceInfoCollection : ConcurrentKeyedCollection<DeclarationInfo, AdviceInfo>
  {
    protected override DeclarationInfo GetKeyForItem(AdviceInfo item)
    {
      return item.AdviceDeclaration;
    }

    /// <summary>
    /// Returns null rather than throwing when no advice is registered under the declaration.
    /// </summary>
    public AdviceInfo this[DeclarationInfo advisingDeclaration]
    {
      get 
      {
        if (Dictionary == null)
          return null;

        AdviceInfo advice;

        Dictionary.TryGetValue(advisingDeclaration, out advice);
        return advice;
      }
    }


  }

  public class AdviceInfo
  {
    public DeclarationInfo AdviceDeclaration { get; private set; }

    public AspectClassInfoCollection AspectClasses { get; private set; }

    public JoinPointInfoCollection JoinPoints { get; private set; }

    public AdviceInfo( DeclarationInfo advisingDeclaration )
    {
      AspectClasses = new AspectClassInfoCollection();
      JoinPoints = new JoinPointInfoCollection();

      this.AdviceDeclaration = advisingDeclaration;
    }

    /// <summary>
    /// JoinPointInfo calls this once the advice's last join point is gone. It edits only each
    /// aspect class's Advices collection and leaves AspectClasses as it is.
    /// </summary>
    internal void Unload()
    {
      foreach( AspectClassInfo aspectClass in AspectClasses )
      {
        aspectClass.Advices.Remove( this );
      }
    }

    public override string ToString()
    {
      return "Advice:" + AdviceDeclaration.ToString();
    }


  }

}
