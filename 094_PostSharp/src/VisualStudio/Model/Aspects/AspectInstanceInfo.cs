/*
 * Models one aspect instance (its aspect class, the code location it is defined on, an optional Id
 * and a resolved flag) and a collection that indexes instances by Id. Unloading an instance
 * detaches it from its class and unloads the class once no instances remain. An unresolved
 * instance becomes resolved through ResolveTargetDeclaration.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
  [DebuggerTypeProxy( typeof( EnumerableViewer<AspectInstanceInfo> ))]
  public class AspectInstanceInfoCollection : KeyedCollection<string, AspectInstanceInfo>
  {
    public void AddRange(AspectInstanceInfoCollection instances)
    {
      foreach (AspectInstanceInfo instance in instances)
      {
        // Add throws on a second item with the same non-null Id, so the range may be only partly
        // added.
        Add(instance);
      }
    }

    /// <summary>
    /// Reorders only the underlying list; lookups by Id are unaffected.
    /// </summary>
    public void Sort(IComparer<AspectInstanceInfo> comparer)
    {
      ((List<AspectInstanceInfo>)Items).Sort(comparer);
    }

    protected override string GetKeyForItem(AspectInstanceInfo item)
    {
      return item.Id;
    }

    public AspectInstanceInfo GetItem(string id)
    {
      // The lookup dictionary may not exist yet, for example on an empty collection, so the method
      // returns null then, as it does for an unknown id.
      if (Dictionary == null)
        return null;
      AspectInstanceInfo aspectInstance;

      Dictionary.TryGetValue(id, out aspectInstance);

      return aspectInstance;
    }
  }

  public class AspectInstanceInfo
  {
    private readonly AspectTargetInfoCollection targets = new AspectTargetInfoCollection();

    public AspectInstanceInfo(AspectClassInfo aspectClass, ICodeLocation definedOn, string id, bool resolved)
    {
      AspectClass = aspectClass;
      DefinedOn = definedOn;
      Id = id;
      IsResolved = resolved;
    }

    public AspectTargetInfoCollection Targets
    {
      get { return targets; }
    }

    public AspectClassInfo AspectClass { get; private set; }

    public ICodeLocation DefinedOn { get; private set; }

    /// <summary>
    /// Gets the ID of the aspect instance (short, stable identifier). Can be null.
    /// </summary>
    public string Id { get; private set; }

    public void Unload()
    {
      AspectClass.Instances.Remove(this);

      // The class is unloaded only when its last instance goes.
      if (AspectClass.Instances.Count == 0)
      {
        AspectClass.Unload();
      }
    }

    public override string ToString()
    {
      return "AspectInstance:" + AspectClass.AspectClassDeclaration.ToString();
    }

    public void ResolveTargetDeclaration(DeclarationInfo targetDeclaration)
    {
      // Allows resolution at most once: a second call throws.
      if (IsResolved)
        throw new InvalidOperationException();

      DefinedOn = targetDeclaration;
      IsResolved = true;
    }

    public bool IsResolved { get; private set; }
  }
}
