/*
 * Stores two debugger settings, FilterCallStack and StepOverAspects, in plain bool fields, but
 * routes every public read and write through aspects. Each accessor takes a concurrency token from
 * the synchronized aspect. It then hands a LocationInterceptionArgsImpl, carrying a per-property
 * binding, to an option aspect. Finally it returns the token on success or failure. The nested
 * binding classes lead back to private Get/Set methods that touch the fields. Lifecycle overrides
 * forward to the three aspect fields, which must be set up through InitializeAspects or
 * OnInstanceConstructed before any property or hook runs.
 */
#pragma warning disable

namespace PostSharp.VisualStudio.Services.Configuration
{
  [global::PostSharp.Patterns.Threading.Synchronized(AttributePriority = 268435456, AttributeId = 3092310994485493791L)]
  [global::PostSharp.Aspects.Internals.HasOnInstanceConstructed]
  [global::PostSharp.Extensibility.HasInherited(new long[] {3092310995015244326L, 3092310996955075927L})]
  internal partial class DebuggerOptions : global::PostSharp.VisualStudio.Services.Configuration.Options, global::PostSharp.VisualStudio.Services.Configuration.IDebuggerOptions, global::PostSharp.VisualStudio.Services.Locator.IAsyncInitializedService
  {
    // Backing value for FilterCallStack; only GetFilterCallStack and SetFilterCallStack touch it,
    // and they are reached through FilterCallStackBinding.
    private bool filterCallStack;

    // Backing value for StepOverAspects, reached only through StepOverAspectsBinding and the
    // private Get/Set pair below.
    private bool stepOverAspects;

    // NonSerialized keeps aspect state out of serialized options; a clone gets fresh instances
    // through MemberwiseClone instead of sharing these.
    [global::System.NonSerializedAttribute()]
    private AsyncInitializedObjectAspect asyncInitializedAspect;

    // Used on entry to every property accessor and by the parent/child hooks; a null here makes
    // any property access throw NullReferenceException.
    [global::System.NonSerializedAttribute()]
    private global::PostSharp.Patterns.Threading.SynchronizedAttribute synchronizedAspect;

    // Handles child visiting and parent-change notification for the aggregatable model;
    // VisitChildren, VisitChildrenCore and OnAggregatableParentChanged all delegate to it.
    [global::System.NonSerializedAttribute()]
    private global::PostSharp.Patterns.Model.AggregatableAttribute aggregatableAspect;

    public bool FilterCallStack
    {
      [global::PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100681847)]
      get
      {
        // The token is filled by OnMethodEntry and must be passed back exactly once, through
        // OnMethodSuccess or OnMethodException.
        global::PostSharp.Patterns.Threading.ConcurrentAccessToken threadAware_2_concurrentAccessToken;
        // Entry happens before the try, so if it throws, no exit call is made for a token that was
        // never issued.
        synchronizedAspect.OnMethodEntry(new global::PostSharp.Reflection.DeclarationIdentifier(3092310993555685377L), out threadAware_2_concurrentAccessToken);
        try
        {
          bool returnValue;
          // Empty Arguments because a property has no index; the binding's GetValue ignores the
          // index parameter.
          global::PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool> locationArgs = new global::PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool>(this, global::PostSharp.Aspects.Arguments.Empty);
          // Only the getter fills Location; the setter sets binding, name and value but leaves
          // Location unset.
          locationArgs.Location = global::PostSharp.ImplementationDetails.AspectBindings.DebuggerOptionsAspects.FilterCallStackLocation;
          locationArgs.TypedBinding = global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions.FilterCallStackBinding.singleton;
          locationArgs.LocationName = "FilterCallStack";
          // The option aspect decides the value. The binding in locationArgs is the shown route
          // from here to the filterCallStack field, via FilterCallStackBinding.GetValue and
          // GetFilterCallStack.
          global::PostSharp.ImplementationDetails.AspectBindings.DebuggerOptionsAspects.FirstOptionAspect.OnGetValue(locationArgs);
          // Whatever TypedValue holds after OnGetValue is returned, so the aspect may return a
          // value other than the stored field.
          returnValue = locationArgs.TypedValue;
          // Success is signalled only after the value has been read from locationArgs, so the
          // token covers the whole interception.
          global::PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodSuccess(ref threadAware_2_concurrentAccessToken);
          return returnValue;
        }
        catch (global::System.Exception)
        {
          // Releases the token on failure and rethrows the original exception unchanged.
          global::PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodException(ref threadAware_2_concurrentAccessToken);
          throw;
        }
      }

      [global::PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100681848)]
      set
      {
        global::PostSharp.Patterns.Threading.ConcurrentAccessToken threadAware_2_concurrentAccessToken;
        synchronizedAspect.OnMethodEntry(new global::PostSharp.Reflection.DeclarationIdentifier(3092310993555685378L), out threadAware_2_concurrentAccessToken);
        try
        {
          // A fresh args object is built per call, so no interception state is carried between two
          // sets.
          global::PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool> locationArgs = new global::PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool>(this, global::PostSharp.Aspects.Arguments.Empty);
          locationArgs.TypedBinding = global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions.FilterCallStackBinding.singleton;
          locationArgs.LocationName = "FilterCallStack";
          // The incoming value is placed in TypedValue; it reaches the field only if the aspect
          // calls through the binding's SetValue.
          locationArgs.TypedValue = value;
          // For example, setting true calls OnSetValue with TypedValue true;
          // SetFilterCallStack(true) runs only by way of FilterCallStackBinding.SetValue.
          global::PostSharp.ImplementationDetails.AspectBindings.DebuggerOptionsAspects.FirstOptionAspect.OnSetValue(locationArgs);
          global::PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodSuccess(ref threadAware_2_concurrentAccessToken);
        }
        catch (global::System.Exception)
        {
          global::PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodException(ref threadAware_2_concurrentAccessToken);
          throw;
        }
      }
    }

    // Mirrors FilterCallStack but uses SecondOptionAspect, StepOverAspectsLocation and
    // StepOverAspectsBinding; changes to one property's pattern should be matched in the other.
    public bool StepOverAspects
    {
      [global::PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100681849)]
      get
      {
        global::PostSharp.Patterns.Threading.ConcurrentAccessToken threadAware_2_concurrentAccessToken;
        // Each accessor passes its own declaration identifier to OnMethodEntry, distinct from the
        // other three accessors.
        synchronizedAspect.OnMethodEntry(new global::PostSharp.Reflection.DeclarationIdentifier(3092310993555685379L), out threadAware_2_concurrentAccessToken);
        try
        {
          bool returnValue;
          global::PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool> locationArgs = new global::PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool>(this, global::PostSharp.Aspects.Arguments.Empty);
          locationArgs.Location = global::PostSharp.ImplementationDetails.AspectBindings.DebuggerOptionsAspects.StepOverAspectsLocation;
          locationArgs.TypedBinding = global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions.StepOverAspectsBinding.singleton;
          locationArgs.LocationName = "StepOverAspects";
          // SecondOptionAspect receives StepOverAspectsBinding, whose GetValue reads
          // stepOverAspects through GetStepOverAspects.
          global::PostSharp.ImplementationDetails.AspectBindings.DebuggerOptionsAspects.SecondOptionAspect.OnGetValue(locationArgs);
          returnValue = locationArgs.TypedValue;
          global::PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodSuccess(ref threadAware_2_concurrentAccessToken);
          return returnValue;
        }
        catch (global::System.Exception)
        {
          global::PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodException(ref threadAware_2_concurrentAccessToken);
          throw;
        }
      }

      [global::PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100681850)]
      set
      {
        global::PostSharp.Patterns.Threading.ConcurrentAccessToken threadAware_2_concurrentAccessToken;
        synchronizedAspect.OnMethodEntry(new global::PostSharp.Reflection.DeclarationIdentifier(3092310993555685380L), out threadAware_2_concurrentAccessToken);
        try
        {
          global::PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool> locationArgs = new global::PostSharp.Aspects.Internals.LocationInterceptionArgsImpl<bool>(this, global::PostSharp.Aspects.Arguments.Empty);
          locationArgs.TypedBinding = global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions.StepOverAspectsBinding.singleton;
          locationArgs.LocationName = "StepOverAspects";
          locationArgs.TypedValue = value;
          // Token handling is the same as the FilterCallStack setter: success after the aspect
          // returns, exception path rethrows.
          global::PostSharp.ImplementationDetails.AspectBindings.DebuggerOptionsAspects.SecondOptionAspect.OnSetValue(locationArgs);
          global::PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodSuccess(ref threadAware_2_concurrentAccessToken);
        }
        catch (global::System.Exception)
        {
          global::PostSharp.Patterns.Threading.ThreadAwareAttribute.OnMethodException(ref threadAware_2_concurrentAccessToken);
          throw;
        }
      }
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
    protected override bool VisitChildrenCore(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
    {
      // Child visiting is answered entirely by the aggregatable aspect; the base implementation is
      // not called.
      return aggregatableAspect.VisitChildrenCore(visitor, options, state);
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
    [global::PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100681845)]
    protected override void OnParentChanged()
    {
      // Parent changes go to the synchronized aspect here, while OnAggregatableParentChanged
      // forwards them to the aggregatable aspect.
      synchronizedAspect.OnParentChanged();
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
    protected override bool VisitChildren(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
    {
      // Returns whatever the aggregatable aspect reports for the visit.
      return aggregatableAspect.VisitChildren(visitor, options, state);
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
    protected override void OnChildAttached(object child, global::PostSharp.Patterns.Model.ChildInfo childInfo)
    {
      // Attached children are reported to the synchronized aspect.
      synchronizedAspect.OnChildAttached(child, childInfo);
    }

    [global::PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100681841)]
    private void OnAggregatableParentChanged()
    {
      // Forwards to the aggregatable aspect; no caller appears in this class.
      aggregatableAspect.OnParentChanged();
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
    [global::PostSharp.Constraints.Internal(AttributeId = -9126100458023337071L)]
    protected override global::PostSharp.Patterns.Threading.ThreadAwareAttribute __GetThreadAwareImpl()
    {
      // Supplies the threading implementation from the synchronized aspect instead of from the
      // base class.
      return synchronizedAspect.__GetThreadAwareImpl();
    }

    [global::PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100681836)]
    private bool GetFilterCallStack()
    {
      // Raw read with no locking; callers are the binding's GetValue, which runs inside the
      // accessor's token scope.
      return filterCallStack;
    }

    [global::PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100681837)]
    private void SetFilterCallStack(bool value)
    {
      // Raw write; it is reached only from FilterCallStackBinding.SetValue.
      filterCallStack = value;
    }

    [global::PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100681838)]
    private bool GetStepOverAspects()
    {
      return stepOverAspects;
    }

    [global::PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100681839)]
    private void SetStepOverAspects(bool value)
    {
      stepOverAspects = value;
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
    protected override void InitializeAspects()
    {
      // Base aspects are initialized first, then this class's own through jxq with the Manual
      // reason.
      base.InitializeAspects();
      jxq(global::PostSharp.Aspects.Advices.AspectInitializationReason.Manual);
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    protected override object MemberwiseClone()
    {
      // The shallow copy shares the original aspect references, so they are replaced next.
      global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions result = (global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions)base.MemberwiseClone();
      // jxq with the Clone reason gives the copy its own aspect setup, as InitializeAspects does
      // with Manual.
      result.jxq(global::PostSharp.Aspects.Advices.AspectInitializationReason.Clone);
      // Each new aspect then copies what it needs from the source instance's matching aspect, in
      // the order aggregatable, async-initialized, synchronized.
      result.aggregatableAspect.OnCloned(aggregatableAspect);
      result.asyncInitializedAspect.OnCloned(asyncInitializedAspect);
      result.synchronizedAspect.OnCloned(synchronizedAspect);
      return result;
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
    protected override void OnInstanceConstructed()
    {
      // Base construction completes before this class's aspects are notified, in the same order
      // used for cloning.
      base.OnInstanceConstructed();
      aggregatableAspect.OnInstanceConstructed();
      asyncInitializedAspect.OnInstanceConstructed();
      synchronizedAspect.OnInstanceConstructed();
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
    static DebuggerOptions()
    {
      // Runs before the type is first used, so the aspect locations and option aspects referenced
      // by the accessors exist before any property call.
      global::PostSharp.ImplementationDetails.AspectBindings.DebuggerOptionsAspects.Initialize();
    }

    // Adapts the aspect framework's generic location access to FilterCallStack; one shared
    // instance serves all DebuggerOptions objects.
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
    private sealed class FilterCallStackBinding : global::PostSharp.Aspects.Internals.LocationBinding<bool>
    {
      /// <summary>
      /// Set in the static constructor and passed as TypedBinding by both FilterCallStack
      /// accessors.
      /// </summary>
      public static global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions.FilterCallStackBinding singleton;

      private static global::PostSharp.Reflection.LocationInfo locationInfo;

      private FilterCallStackBinding()
      {
      }

      static FilterCallStackBinding()
      {
        // Looks up the property getter, which has no parameters, and the setter, which takes one
        // bool; renaming the property breaks these string lookups.
        locationInfo = global::PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions), typeof(global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions).GetMethod("get_FilterCallStack", new global::System.Type[] {}), typeof(global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions).GetMethod("set_FilterCallStack", new global::System.Type[] {typeof(bool)}));
        // Created after locationInfo, so the singleton never exists with an unset LocationInfo.
        singleton = new global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions.FilterCallStackBinding();
      }

      public override global::PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier
      {
        get
        {
          // A new identifier struct is built on each call, always with the same value.
          return new global::PostSharp.Reflection.DeclarationIdentifier(3092310993555685376L);
        }
      }

      public override global::PostSharp.Reflection.LocationInfo LocationInfo
      {
        get
        {
          return locationInfo;
        }
      }

      public override bool GetValue(ref object instance, global::PostSharp.Aspects.Arguments index, object aspectArgs)
      {
        // The instance is cast to DebuggerOptions, so a binding invoked with another type throws
        // InvalidCastException.
        bool returnValue = ((global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions)instance).GetFilterCallStack();
        return returnValue;
      }

      public override void SetValue(ref object instance, global::PostSharp.Aspects.Arguments index, bool value, object aspectArgs)
      {
        ((global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions)instance).SetFilterCallStack(value);
      }
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
    private sealed class StepOverAspectsBinding : global::PostSharp.Aspects.Internals.LocationBinding<bool>
    {
      /// <summary>
      /// Shared instance passed as TypedBinding by both StepOverAspects accessors.
      /// </summary>
      public static global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions.StepOverAspectsBinding singleton;

      private static global::PostSharp.Reflection.LocationInfo locationInfo;

      private StepOverAspectsBinding()
      {
      }

      static StepOverAspectsBinding()
      {
        // Same reflection lookup as FilterCallStackBinding, for the StepOverAspects getter and
        // setter.
        locationInfo = global::PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions), typeof(global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions).GetMethod("get_StepOverAspects", new global::System.Type[] {}), typeof(global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions).GetMethod("set_StepOverAspects", new global::System.Type[] {typeof(bool)}));
        singleton = new global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions.StepOverAspectsBinding();
      }

      public override global::PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier
      {
        get
        {
          // Fixed identifier returned by this binding; it is separate from the values passed to
          // OnMethodEntry.
          return new global::PostSharp.Reflection.DeclarationIdentifier(3092310993555685377L);
        }
      }

      public override global::PostSharp.Reflection.LocationInfo LocationInfo
      {
        get
        {
          return locationInfo;
        }
      }

      public override bool GetValue(ref object instance, global::PostSharp.Aspects.Arguments index, object aspectArgs)
      {
        // Reads stepOverAspects through GetStepOverAspects; index and aspectArgs are ignored.
        bool returnValue = ((global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions)instance).GetStepOverAspects();
        return returnValue;
      }

      public override void SetValue(ref object instance, global::PostSharp.Aspects.Arguments index, bool value, object aspectArgs)
      {
        ((global::PostSharp.VisualStudio.Services.Configuration.DebuggerOptions)instance).SetStepOverAspects(value);
      }
    }
  }
}
