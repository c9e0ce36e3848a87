#pragma warning disable 67
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using System;
using System.Threading;
using System.Threading.Tasks;
namespace PostSharp.Settings.Vsx
{
  [global::PostSharp.Patterns.Threading.ImmutableAttribute(AttributeId = 6662267794152518898L, AttributePriority = 268435456)]
  [global::PostSharp.Extensibility.HasInheritedAttribute(new long[] {6662267792795822896L})]
  [global::PostSharp.Aspects.Internals.HasOnInstanceConstructed]
  internal partial class DisabledInstallVsxTask : BaseInstallVsxTask, IProgressTask, global::PostSharp.Patterns.Model.IAttachable, global::PostSharp.Patterns.Threading.IImmutable
  {
    [global::PostSharp.Patterns.Model.ReferenceAttribute]
    private readonly global::PostSharp.Settings.Vsx.Installation.IneligibleInstallationInstance ineligibleVsxPackage;
    [NonSerialized]
    private global::PostSharp.Patterns.Threading.ImmutableAttribute ___immutableAttribute;
    [NonSerialized]
    private global::PostSharp.Patterns.Model.AggregatableAttribute ___aggregatableAttribute;

    public string Caption
    {
      get
      {
        return ineligibleVsxPackage.VisualStudioInstance.DisplayName;
      }
    }

    public bool IsLongRunning
    {
      get;
    }

    public Task ExecuteAsync(IProgressTaskObserver observer, CancellationToken cancellationToken)
    {
      return Task.CompletedTask;
    }

    public override bool Enabled
    {
      get
      {
        return false;
      }
    }

    public string Reason
    {
      get
      {
        return ineligibleVsxPackage.Reason;
      }
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    protected virtual bool VisitChildren(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
    {
      return ___aggregatableAttribute.VisitChildren(visitor, options, state);
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    protected virtual bool VisitChildrenCore(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
    {
      return ___aggregatableAttribute.VisitChildrenCore(visitor, options, state);
    }

    [global::PostSharp.Aspects.Internals.DebuggerTargetMethod(100664218)]
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    protected virtual void OnParentChanged()
    {
      ___immutableAttribute.OnParentChanged();
    }

    [global::PostSharp.Aspects.Internals.DebuggerTargetMethod(100664216)]
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    protected virtual void OnChildAttached(object child, global::PostSharp.Patterns.Model.ChildInfo childInfo)
    {
      ___immutableAttribute.OnChildAttached(child, childInfo);
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    protected virtual void OnChildDetached(object child, global::PostSharp.Patterns.Model.ChildInfo childInfo)
    {
      ___aggregatableAttribute.OnChildDetached(child, childInfo);
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    [global::PostSharp.Constraints.InternalAttribute(AttributeId = 978884381224616992L)]
    protected virtual global::PostSharp.Patterns.Model.AggregatableAttribute __GetCanonicalAggregatableAttribute()
    {
      return ___aggregatableAttribute.__GetCanonicalAggregatableAttribute();
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    protected virtual void OnAncestorChanged(global::PostSharp.Patterns.Model.AncestorChangedEventArgs args)
    {
      ___aggregatableAttribute.OnAncestorChanged(args);
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    bool global::PostSharp.Patterns.Model.IAttachable.AttachToParent(global::PostSharp.Patterns.Model.RelationshipInfo relationshipInfo, global::PostSharp.Patterns.Model.IAttacher attacher, object attacherState)
    {
      return ((global::PostSharp.Patterns.Model.IAttachable) ___aggregatableAttribute).AttachToParent(relationshipInfo, attacher, attacherState);
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    bool global::PostSharp.Patterns.Model.IAttachable.DetachFromParent()
    {
      return ((global::PostSharp.Patterns.Model.IAttachable) ___aggregatableAttribute).DetachFromParent();
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    void global::PostSharp.Patterns.Model.IAttachable.OnDeserialization(object caller)
    {
      ((global::PostSharp.Patterns.Model.IAttachable) ___aggregatableAttribute).OnDeserialization(caller);
    }

    object global::PostSharp.Patterns.Model.IAggregatable.Parent
    {
      [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
      get
      {
        return ((global::PostSharp.Patterns.Model.IAggregatable) ___aggregatableAttribute).Parent;
      }
    }

    event System.EventHandler global::PostSharp.Patterns.Model.IAggregatable.ParentChanged
    {
      [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
      add
      {
        ((global::PostSharp.Patterns.Model.IAggregatable) ___aggregatableAttribute).ParentChanged += value;
      }

      [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
      remove
      {
        ((global::PostSharp.Patterns.Model.IAggregatable) ___aggregatableAttribute).ParentChanged -= value;
      }
    }

    event System.EventHandler<global::PostSharp.Patterns.Model.AncestorChangedEventArgs> global::PostSharp.Patterns.Model.IAggregatable.AncestorChanged
    {
      [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
      add
      {
        ((global::PostSharp.Patterns.Model.IAggregatable) ___aggregatableAttribute).AncestorChanged += value;
      }

      [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
      remove
      {
        ((global::PostSharp.Patterns.Model.IAggregatable) ___aggregatableAttribute).AncestorChanged -= value;
      }
    }

    global::PostSharp.Patterns.Model.RelationshipKind global::PostSharp.Patterns.Model.IAggregatable.ParentRelationship
    {
      [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
      get
      {
        return ((global::PostSharp.Patterns.Model.IAggregatable) ___aggregatableAttribute).ParentRelationship;
      }
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    bool global::PostSharp.Patterns.Model.IAggregatable.VisitChildren(global::PostSharp.Patterns.Model.ChildVisitor visitor, [global::System.Runtime.InteropServices.OptionalAttribute] global::PostSharp.Patterns.Model.ChildVisitorOptions options, [global::System.Runtime.InteropServices.OptionalAttribute] object state)
    {
      return ((global::PostSharp.Patterns.Model.IAggregatable) ___aggregatableAttribute).VisitChildren(visitor, options, state);
    }

    [global::PostSharp.Aspects.Internals.DebuggerSourceMethod(100664202)]
    private void OnAggregatableChildAttached(object child, global::PostSharp.Patterns.Model.ChildInfo childInfo)
    {
      ___aggregatableAttribute.OnChildAttached(child, childInfo);
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    [global::PostSharp.Constraints.InternalAttribute(AttributeId = -9126100458023337071L)]
    protected virtual global::PostSharp.Patterns.Threading.ThreadAwareAttribute __GetThreadAwareImpl()
    {
      return ___immutableAttribute.__GetThreadAwareImpl();
    }

    [global::PostSharp.Aspects.Internals.DebuggerSourceMethod(100664201)]
    private void OnAggregatableParentChanged()
    {
      ___aggregatableAttribute.OnParentChanged();
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    void global::PostSharp.Patterns.Threading.IThreadAware.OnParentControllerChanged(global::PostSharp.Patterns.Threading.IConcurrencyController parentController)
    {
      ((global::PostSharp.Patterns.Threading.IThreadAware) ___immutableAttribute).OnParentControllerChanged(parentController);
    }

    global::PostSharp.Patterns.Threading.IConcurrencyController global::PostSharp.Patterns.Threading.IThreadAware.ConcurrencyController
    {
      [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
      get
      {
        return ((global::PostSharp.Patterns.Threading.IThreadAware) ___immutableAttribute).ConcurrencyController;
      }
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    protected virtual void InitializeAspects()
    {
      ___InitializeAspects(AspectInitializationReason.Manual);
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    protected virtual object MemberwiseClone()
    {
      DisabledInstallVsxTask clone = (DisabledInstallVsxTask) base.MemberwiseClone();
      clone.___InitializeAspects(AspectInitializationReason.Clone);
      clone.___aggregatableAttribute.OnCloned(___aggregatableAttribute);
      clone.___immutableAttribute.OnCloned(___immutableAttribute);
      return clone;
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    protected virtual void OnInstanceConstructed()
    {
      ___aggregatableAttribute.OnInstanceConstructed();
      ___immutableAttribute.OnInstanceConstructed();
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
    static DisabledInstallVsxTask()
    {
      global::PostSharp.ImplementationDetails.Generated.DisabledInstallVsxTaskAspects.Initialize();
    }

    protected DisabledInstallVsxTask(global::PostSharp.Settings.Vsx.Installation.IneligibleInstallationInstance ineligibleVsxPackage, global::PostSharp.Aspects.ConstructorDepth __depth)
    {
      if (this.___aggregatableAttribute == null)
      {
        this.___aggregatableAttribute = global::PostSharp.ImplementationDetails.Generated.DisabledInstallVsxTaskAspects.DisabledInstallVsxTaskAggregatable;
      }

      if (this.___immutableAttribute == null)
      {
        this.___immutableAttribute = global::PostSharp.ImplementationDetails.Generated.DisabledInstallVsxTaskAspects.DisabledInstallVsxTaskImmutable;
      }

      this.___InitializeAspects(AspectInitializationReason.Constructor);
      this.ineligibleVsxPackage = ineligibleVsxPackage;
      this.DoNotInstall = true;
      if (__depth.IsZero)
      {
        this.OnInstanceConstructed();
      }
    }
  }
}
