/*
 * Declares the enumerations and interface contracts used by aspects and bindings. Build-time
 * interfaces receive a reflection target (an assembly, event or field) together with an AspectInfo
 * in CompileTimeInitialize, while runtime interfaces take the target in RuntimeInitialize.
 * Interception aspects receive an args object in each On… method. Binding interfaces pass the
 * target instance by ref along with an Arguments object, so an implementation can assign a new
 * reference back to the caller's variable. ILocationBinding and ILocationBindingAction together
 * let code that holds an untyped binding get its typed ILocationBinding<TValue> through a
 * callback.
 */
namespace JetBrains.Annotations
{
  using System;
  using System.Collections.Generic;

  internal enum AssertionConditionType
  {
    IS_TRUE = 0,
    IS_FALSE = 1,
    IS_NULL = 2,
    IS_NOT_NULL = 3
  }

  [System.Flags]
  internal enum ImplicitUseKindFlags
  {
    /// <summary>
    /// Default is 7, which equals Access | Assign | Instantiated (1 | 2 | 4), so it sets all three
    /// flags at once.
    /// </summary>
    Default = 7,
    Access = 1,
    Assign = 2,
    Instantiated = 4
  }

  [System.Flags]
  internal enum ImplicitUseTargetFlags
  {
    /// <summary>
    /// Default and Itself share the value 1, so a Default flag cannot be told apart from Itself.
    /// </summary>
    Default = 1,
    Itself = 1,
    Members = 2,
    /// <summary>
    /// WithMembers is 3, which equals Itself | Members (1 | 2).
    /// </summary>
    WithMembers = 3
  }
}

namespace PostSharp
{
  using System;

  /// <summary>
  /// Default is 0, so default(BoolWithDefault) and a zero byte both read as Default rather than
  /// False. This lets an unset value be told apart from an explicit True or False.
  /// </summary>
  internal enum BoolWithDefault : byte
  {
    Default,
    True,
    False
  }
}

namespace PostSharp.Aspects
{
  using PostSharp.Aspects.Configuration;
  using PostSharp.Aspects.Internals;
  using PostSharp.Constraints;
  using PostSharp.Extensibility;
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using System.Threading.Tasks;

  /// <summary>
  /// Default is the first member and so has the value 0. A FlowBehavior that is never assigned
  /// therefore reads as Default.
  /// </summary>
  public enum FlowBehavior
  {
    Default,
    Continue,
    RethrowException,
    Return,
    ThrowException,
    Yield
  }

  [SuppressAnnotationValidation]
  public interface IAspectBuildSemantics : IValidableAnnotation
  {
    AspectConfiguration GetAspectConfiguration(
      object targetElement);
  }

  [InternalImplement]
  public interface IAspectInstance
  {
    AspectConfiguration AspectConfiguration
    {
      get;
    }

    PostSharp.Reflection.ObjectConstruction AspectConstruction
    {
      get;
    }

    IAspect Aspect
    {
      get;
    }

    Type AspectType
    {
      get;
    }
  }

  public interface IAspectProvider : IAspect, IService
  {
    IEnumerable<AspectInstance> ProvideAspects(
      object targetElement);
  }

  public interface IAspectRepositoryService : IService
  {
    IAspectInstance[] GetAspectInstances(
      object declaration);

    bool HasAspect(
      object declaration,

      Type aspectType);

    event EventHandler AspectDiscoveryCompleted;
  }

  public interface IAssemblyLevelAspectBuildSemantics : IAspect
  {
    void CompileTimeInitialize(
      Assembly assembly,

      AspectInfo aspectInfo);
  }

  [Internal()]
  public interface IAsyncMethodBinding : IMethodBinding
  {
    /// <summary>
    /// The instance is passed by ref, so an implementation may assign a different reference back
    /// into the caller's variable.
    /// </summary>
    MethodBindingInvokeAwaitable InvokeAsync(
      ref object instance,

      Arguments arguments);
  }

  internal interface IAsyncMethodInterceptionArgsInternal
  {
    void GetResult(Task task);

    Task AwaitResult(Task task);
  }

  [HasInheritedAttribute()]
  public interface IAsyncMethodInterceptionAspect : IMethodInterceptionAspect, IMethodLevelAspect, IAspect
  {
    [HasInheritedAttribute()]
    [RequiresMethodInterceptionAdviceAnalysis]
    [RequiresDebuggerEnhancement(DebuggerStepOverAspectBehavior.RunToTarget)]
    Task OnInvokeAsync(
      MethodInterceptionArgs args);
  }

  public interface ICloneAwareAspect : IInstanceScopedAspect, IAspect
  {
    [RequiresDebuggerEnhancement(DebuggerStepOverAspectBehavior.StepOut)]
    [HasInheritedAttribute()]
    void OnCloned(
      ICloneAwareAspect source);
  }

  public interface ICompositionAspect : ITypeLevelAspect, IAspect
  {
    object CreateImplementationObject(
      AdviceArgs args);
  }

  [InternalImplement]
  public interface IEventBinding
  {
    void AddHandler(
      ref object instance,

      Delegate handler);

    void RemoveHandler(
      ref object instance,

      Delegate handler);

    /// <summary>
    /// Unlike AddHandler and RemoveHandler, this returns an object to the caller, along with the
    /// same by-ref instance.
    /// </summary>
    object InvokeHandler(
      ref object instance,

      Delegate handler,

      Arguments arguments);
  }

  [HasInheritedAttribute()]
  public interface IEventInterceptionAspect : IEventLevelAspect, IAspect
  {
    [HasInheritedAttribute()]
    [RequiresDebuggerEnhancement(DebuggerStepOverAspectBehavior.RunToTarget)]
    [RequiresEventInterceptionAdviceAnalysis]
    void OnAddHandler(
      EventInterceptionArgs args);

    [HasInheritedAttribute()]
    [RequiresEventInterceptionAdviceAnalysis]
    [RequiresDebuggerEnhancement(DebuggerStepOverAspectBehavior.RunToTarget)]
    void OnRemoveHandler(
      EventInterceptionArgs args);

    [HasInheritedAttribute()]
    [RequiresEventInterceptionAdviceAnalysis]
    [RequiresDebuggerEnhancement(DebuggerStepOverAspectBehavior.RunToTarget)]
    void OnInvokeHandler(
      EventInterceptionArgs args);
  }

  public interface IEventLevelAspect : IAspect
  {
    void RuntimeInitialize(EventInfo eventInfo);
  }

  public interface IEventLevelAspectBuildSemantics : IAspectBuildSemantics, IValidableAnnotation
  {
    void CompileTimeInitialize(
      EventInfo targetEvent,

      AspectInfo aspectInfo);
  }

  public interface IFieldLevelAspect : IAspect
  {
    void RuntimeInitialize(FieldInfo field);
  }

  public interface IFieldLevelAspectBuildSemantics : IAspectBuildSemantics, IValidableAnnotation
  {
    void CompileTimeInitialize(
      FieldInfo field,

      AspectInfo aspectInfo);
  }

  [HasInheritedAttribute()]
  public interface IInstanceScopedAspect : IAspect
  {
    [RequiresCreateInstanceAnalysis]
    [RequiresDebuggerEnhancement(DebuggerStepOverAspectBehavior.StepOut)]
    [HasInheritedAttribute()]
    object CreateInstance(
      AdviceArgs adviceArgs);

    [RequiresDebuggerEnhancement(DebuggerStepOverAspectBehavior.StepOut)]
    [HasInheritedAttribute()]
    void RuntimeInitializeInstance();
  }

  [InternalImplement]
  public interface ILocationBinding
  {
    /// <summary>
    /// Location access takes an Arguments object as well as the instance, so reads and writes can
    /// carry extra parameters beside the target.
    /// </summary>
    object GetValue(
      ref object instance,

      Arguments index);

    void SetValue(
      ref object instance,

      Arguments index,

      object value);

    PostSharp.Reflection.LocationInfo LocationInfo
    {
      get;
    }

    Type LocationType
    {
      get;
    }

    PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier
    {
      get;
    }

    /// <summary>
    /// The type parameter TPayload is the caller's own state type, passed by ref so the action can
    /// change it in place. The signature lets the binding call back into the action with a typed
    /// ILocationBinding&lt;TValue&gt; whose TValue the caller never names.
    /// </summary>
    void Execute<TPayload>(
      ILocationBindingAction<TPayload> action,

      ref TPayload payload);
  }

  public interface ILocationBindingAction<TPayload>
  {
    /// <summary>
    /// The implementer receives the typed binding here, where TValue is known, and can call its
    /// T-typed GetValue and SetValue without boxing casts on the value.
    /// </summary>
    void Execute<TValue>(
      ILocationBinding<TValue> binding,

      ref TPayload payload);
  }

  /// <summary>
  /// The object-typed GetValue and SetValue of the base interface are hidden here by T-typed
  /// versions with the same parameters. A class implementing this interface must therefore supply
  /// both the object and the T versions.
  /// </summary>
  public interface ILocationBinding<T> : ILocationBinding
  {
    T GetValue(
      ref object instance,

      Arguments index);

    void SetValue(
      ref object instance,

      Arguments index,

      T value);
  }
}
