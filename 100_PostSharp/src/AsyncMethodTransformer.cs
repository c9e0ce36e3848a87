/*
 * Supplies advice parameter bindings for awaited tasks, the target instance and static fields, and
 * orders method-body transformations around async and enumerable state machines. Each binding
 * factory creates one binding group per advice group, and that group creates one binding per
 * advice parameter. Each binding validates itself, matches the target and emits the IL that loads
 * its value. TransformMethodBodyInstances walks a method's transformations from last to first and
 * groups the state-machine-aware ones. It inserts awaited, default or deferred placeholder
 * instances around them, then restructures the MoveNext body, points the placeholders at the
 * result and reverses the list.
 */
using System;
using PostSharp.Reflection;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.WeavingSymbols;
using PostSharp.Settings;

/// <summary>
/// Creates bindings that hand an advice the task being awaited at the current yield point.
/// </summary>
internal class AwaitedTaskBindingFactory : AdviceParameterBindingFactory
{
  /// <summary>
  /// Each advice group gets its own binding group, which then creates one AwaitedTaskBinding per
  /// parameter.
  /// </summary>
  public override AdviceParameterBindingGroup CreateGroup(AdviceGroup group1)
  {
    return new AwaitedTaskBindingFactory.AwaitedTaskBindingGroup(this, group1);
  }

  private class AwaitedTaskBindingGroup : AdviceParameterBindingGroup
  {
    public AwaitedTaskBindingGroup(AdviceParameterBindingFactory parent, AdviceGroup adviceGroup)
      : base(parent, adviceGroup)
    {
    }

    public override AdviceParameterBinding CreateInstance(
      AdviceInfo adviceInfo,
      ParameterDeclaration parameter,
      AdviceParameterAttribute attribute)
    {
      return new AwaitedTaskBindingFactory.AwaitedTaskBinding(this, adviceInfo, parameter, attribute);
    }
  }

  /// <summary>
  /// Loads the state machine's awaited-task local into an advice parameter; valid only for
  /// OnMethodYieldAdvice with a parameter that matches Task.
  /// </summary>
  private class AwaitedTaskBinding : AdviceParameterBinding
  {
    private readonly AwaitedTaskBindingFactory.AwaitedTaskTypes types;

    public AwaitedTaskBinding(
      AdviceParameterBindingGroup parent,
      AdviceInfo adviceInfo,
      ParameterDeclaration parameter,
      AdviceParameterAttribute attribute)
      : base(parent, adviceInfo, parameter, attribute)
    {
      ModuleDeclaration module1 = this.Parent.AdviceGroup.AdviceWeaver.AspectWeaver.Module;
      // Gets the AwaitedTaskTypes from the module's cache, passing the local Factory, which builds
      // them from this module.
      this.types = module1.Cache.GetItem<AwaitedTaskBindingFactory.AwaitedTaskTypes>(new Func<AwaitedTaskBindingFactory.AwaitedTaskTypes>(Factory));
      AwaitedTaskBindingFactory.AwaitedTaskTypes Factory()
      {
        return new AwaitedTaskBindingFactory.AwaitedTaskTypes(module1);
      }
    }

    /// <summary>
    /// Rejects the binding when the advice type is not OnMethodYieldAdvice, writing error LA0151
    /// against the target's parent member. The parameter type must then match Task before the base
    /// checks run; any failure returns false.
    /// </summary>
    public override bool Validate()
    {
      if (!((IEquatable<ITypeSignature>) this.types.onMethodYieldAdviceType).Equals(this.AdviceInfo.AdviceType))
      {
        Diagnostics2.ijb.Write(MessageLocation.Of((object) this.AdviceInfo.TargetElement.ParentMember), SeverityType.Error, "LA0151", (object) "[AwaitedTask]", (object) this.AdviceInfo.TargetElement.ParentMember, (object) "OnMethodYieldAdvice");
        return false;
      }
      if (!this.VerifyParameterType(this.types.awaitedTaskType))
        return false;
      return base.Validate();
    }

    public override void EmitLoadParameter(
      ref AdviceParameterBindingEmitContext context)
    {
      // Emits a single ldloc of AwaitedTaskVariable, so the binding depends on a state-machine
      // transformation context that has defined that variable.
      context.InstructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, context.StateMachineTransformationContext.AwaitedTaskVariable);
    }
  }

  /// <summary>
  /// Type signatures for OnMethodYieldAdvice and Task as found in one module, compared in Validate
  /// and VerifyParameterType.
  /// </summary>
  private class AwaitedTaskTypes
  {
    public readonly ITypeSignature onMethodYieldAdviceType;
    public readonly ITypeSignature awaitedTaskType;

    public AwaitedTaskTypes(ModuleDeclaration module)
    {
      this.onMethodYieldAdviceType = module.FindType(typeof (OnMethodYieldAdvice));
      this.awaitedTaskType = module.FindType(typeof (Task));
    }
  }
}

/// <summary>
/// Binds an advice parameter to the instance whose member is being advised.
/// </summary>
internal class ThisParameterBinding : AdviceParameterBinding
{
  public ThisParameterBinding(
    AdviceParameterBindingGroup parent,
    AdviceInfo adviceInfo,
    ParameterDeclaration parameter,
    AdviceParameterAttribute attribute)
    : base(parent, adviceInfo, parameter, attribute)
  {
  }

  /// <summary>
  /// A non-matching base result is returned as is. Otherwise the parameter must accept the target's
  /// declaring type, resolved in that type's own generic context, or the result is
  /// TargetSignatureMismatch.
  /// </summary>
  public override AdviceParameterBindingMatch MatchTargetContext(ref AdviceParameterBindingInstanceContext context)
  {
    AdviceParameterBindingMatch match = base.MatchTargetContext(ref context);
    if (match != AdviceParameterBindingMatch.Match)
      return match;
    IMember targetDeclaration = (IMember) context.TargetDeclaration;
    return context.RequireParameterType(this.Parameter, targetDeclaration.DeclaringType, ((IGeneric) targetDeclaration.DeclaringType).GetGenericContext(GenericContextOptions.None)) ? AdviceParameterBindingMatch.Match : AdviceParameterBindingMatch.TargetSignatureMismatch;
  }

  /// <summary>
  /// By-ref parameters and static targets are rejected with NotSupportedException at emit time;
  /// otherwise the method mapping writer emits the instance load into the context's instruction
  /// writer.
  /// </summary>
  public override void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
  {
    if (TypeSignatureExtensions.IsByRef(this.Parameter.ParameterType))
      throw new NotSupportedException("ByRef arguments cannot be marked with [This] parameter binding attribute.");
    if (((IMember) context.TargetDeclaration).IsStatic)
      throw new NotSupportedException("Cannot use [This] parameter binding with static members.");
    context.MethodMappingWriter.EmitLoadInstance(true, context.InstructionWriter);
  }
}

/// <summary>
/// Creates bindings that load a static field supplied by the emit context into an advice parameter.
/// </summary>
internal class StaticFieldBindingFactory : AdviceParameterBindingFactory
{
  public override AdviceParameterBindingGroup CreateGroup(AdviceGroup group1)
  {
    return new StaticFieldBindingFactory.StaticFieldBindingGroup(this, group1);
  }

  private class StaticFieldBindingGroup : AdviceParameterBindingGroup
  {
    public StaticFieldBindingGroup(AdviceParameterBindingFactory parent, AdviceGroup adviceGroup)
      : base(parent, adviceGroup)
    {
    }

    public override AdviceParameterBinding CreateInstance(
      AdviceInfo adviceInfo,
      ParameterDeclaration parameter,
      AdviceParameterAttribute attribute)
    {
      return new StaticFieldBindingFactory.StaticFieldBinding(this, adviceInfo, parameter, attribute);
    }
  }

  private sealed class StaticFieldBinding : AdviceParameterBinding
  {
    /// <summary>
    /// Base validation runs first; a by-ref parameter type then makes the binding invalid.
    /// </summary>
    public override bool Validate()
    {
      if (!base.Validate())
        return false;
      return !TypeSignatureExtensions.IsByRef(this.Parameter.ParameterType);
    }

    public StaticFieldBinding(
      AdviceParameterBindingGroup parent,
      AdviceInfo adviceInfo,
      ParameterDeclaration parameter,
      AdviceParameterAttribute attribute)
      : base(parent, adviceInfo, parameter, attribute)
    {
    }

    /// <summary>
    /// A missing binding type in the context throws InvalidOperationException. The parameter must
    /// accept that type with no generic mapping, or the result is AdviceSignatureMismatch.
    /// </summary>
    public override AdviceParameterBindingMatch MatchTargetContext(
      ref AdviceParameterBindingInstanceContext context)
    {
      AdviceParameterBindingMatch match = base.MatchTargetContext(ref context);
      if (match != AdviceParameterBindingMatch.Match)
        return match;
      if (context.BindingType == null)
        throw new InvalidOperationException();
      return context.RequireParameterType(this.Parameter, context.BindingType, GenericMap.Empty) ? AdviceParameterBindingMatch.Match : AdviceParameterBindingMatch.AdviceSignatureMismatch;
    }

    public override void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
    {
      // Loads context.BindingField with ldsfld; its type was checked against the parameter during
      // matching.
      context.InstructionWriter.EmitInstructionField(OpCodeNumber.Ldsfld, context.BindingField);
    }
  }
}

internal abstract partial class AsyncMethodTransformer : AspectInfrastructureBase
{
  /// <summary>
  /// Tells whether the module supports async and whether a method is async-like or enumerable; the
  /// grouping decisions below depend on these answers.
  /// </summary>
  private readonly StateMachineDetector stateMachineDetector;
  /// <summary>
  /// Created only when async is supported, like awaitedTaskFactory; both stay null otherwise.
  /// </summary>
  private readonly AsyncStateMachineRewriter asyncStateMachineRewriter;
  private readonly AwaitedTaskFactory awaitedTaskFactory;
  private readonly DefaultInstanceFactory defaultInstanceFactory;
  private readonly AwaitedMethodFactory awaitedMethodFactory;
  /// <summary>
  /// Adds the FixAwaitTaskAfterAsTask flag to the MoveNext restructuring in
  /// RestructureStateMachine.
  /// </summary>
  private readonly bool fixAwaitTaskAfterAsTask;

  protected AsyncMethodTransformer(AspectInfrastructureTask task)
    : base(task)
  {
    this.stateMachineDetector = new StateMachineDetector(task.Project.Module);
    if (this.stateMachineDetector.IsAsyncSupported)
    {
      this.asyncStateMachineRewriter = new AsyncStateMachineRewriter(task);
      this.awaitedTaskFactory = new AwaitedTaskFactory(task);
    }
    this.defaultInstanceFactory = new DefaultInstanceFactory(task);
    this.awaitedMethodFactory = new AwaitedMethodFactory(task);
    // Both the evaluation's success and its value must be true; a failed evaluation leaves the
    // flag false.
    this.fixAwaitTaskAfterAsTask = this.Task.Project.TryEvaluateBoolean("{$FixAwaitTaskAfterAsTask}", out var result, null) & result;
  }

  /// <summary>
  /// Rebuilds the transformation list for one method body. It reports an error and returns false
  /// when a state-machine-aware transformation cannot coexist with the others, or when the MoveNext
  /// restructuring fails. Example for a state machine with aware A then B: the backward walk adds
  /// D, B, A, then placeholder P when the group closes. Reversed this becomes P, A, B, D, where P
  /// later holds the state-machine transformation and D the original body.
  /// </summary>
  protected bool TransformMethodBodyInstances(
    MethodDefDeclaration method,
    MethodSemantics semantics,
    IDependencyTransformationInstance[] transformations,
    Func<DeferredInstance> getEvolvingTransformation,
    out List<ITransformationInstance> newTransformations)
  {
    TransformState local = default(TransformState);
    local.owner = this;
    local.method = method;
    newTransformations = null;
    int customAwaiterCount = 0;
    bool requiresAwaitedTask = false;
    bool requiresAwaitedMethod = false;
    local.instances = new List<ITransformationInstance>();
    List<IStateMachineFinalizer> finalizers = new List<IStateMachineFinalizer>();
    bool groupOpen = false;
    bool finalizersStarted = false;
    bool hasNonStateMachineAware = false;
    local.pendingFlushed = false;
    local.pendingInstance = null;
    IDependencyTransformationInstance conflictingInstance = null;
    DeferredInstance deferredInstance = null;
    local.placeholderInstance = null;
    StateMachineInfo stateMachineInfo = this.Task.Project.GetService<ICompilerAdapterService>(true).GetStateMachineInfo(local.method);
    // Any non-zero Kind marks the method as a state machine; the flag is cleared once a
    // transformation that is not state-machine aware is met.
    local.isStateMachine = (uint) stateMachineInfo.Kind > 0U;
    // For enumerable methods the custom-awaiter, awaited-task and awaited-method requirement
    // checks are skipped, and IsYieldResumeConflict never reports a conflict.
    bool skipRequirementChecks = this.stateMachineDetector.IsEnumerableMethod(local.method);
    for (int index = transformations.Length - 1; index >= 0; --index)
    {
      IDependencyTransformationInstance transformationInstance = transformations[index];
      // Transformations that do not touch the method body pass through unchanged and do not affect
      // grouping.
      if (!(transformationInstance is IMethodBodyTransformationInstance bodyTransformationInstance))
      {
        local.instances.Add((ITransformationInstance) transformationInstance);
      }
      else
      {
        MethodBodyTransformationOptions bodyTransformationOptions = MethodBodyOptionsResolver.GetOptionsCompatible(bodyTransformationInstance, local.method, semantics);
        if ((bodyTransformationOptions & MethodBodyTransformationOptions.StateMachineAware) != MethodBodyTransformationOptions.None)
        {
          // Walking backwards, hasNonStateMachineAware means some later transformation is not
          // state-machine aware. A yield-resume-aware one before it is an error, and the error
          // names that later transformation as the conflict.
          if (this.IsYieldResumeConflict(bodyTransformationOptions, hasNonStateMachineAware, local.method))
          {
            this.ReportConflict(transformationInstance, conflictingInstance, stateMachineInfo);
            return false;
          }
          if (!skipRequirementChecks)
          {
            // Each requirement below needs the method still to be treated as a state machine;
            // otherwise the error is reported and the whole call fails. The custom-awaiter count
            // is passed on as customDataCount.
            if ((bodyTransformationOptions & MethodBodyTransformationOptions.RequiresCustomAwaiter) != MethodBodyTransformationOptions.None)
            {
              if (!local.isStateMachine)
              {
                this.ReportConflict(transformationInstance, conflictingInstance, stateMachineInfo);
                return false;
              }
              ++customAwaiterCount;
            }
            if ((bodyTransformationOptions & MethodBodyTransformationOptions.RequiresAwaitedTask) != MethodBodyTransformationOptions.None)
            {
              if (!local.isStateMachine)
              {
                this.ReportConflict(transformationInstance, conflictingInstance, stateMachineInfo);
                return false;
              }
              requiresAwaitedTask = true;
            }
            if ((bodyTransformationOptions & MethodBodyTransformationOptions.RequiresAwaitedMethod) != MethodBodyTransformationOptions.None)
            {
              if (!local.isStateMachine)
              {
                this.ReportConflict(transformationInstance, conflictingInstance, stateMachineInfo);
                return false;
              }
              requiresAwaitedMethod = true;
            }
          }
          // Runs for the first state-machine-aware transformation only. For a state machine,
          // StateMachineInfoUpdater becomes the first finalizer, so its FixUp runs before the
          // others. For any other method, the evolving transformation is fetched so it can be
          // flushed ahead of the awaited instance.
          if (!finalizersStarted)
          {
            finalizersStarted = true;
            if (local.isStateMachine)
              finalizers.Add(new AsyncMethodTransformer.StateMachineInfoUpdater(this.Task.Project));
            if (!local.isStateMachine && !local.pendingFlushed)
              local.pendingInstance = getEvolvingTransformation();
          }
          // Transformations that are also finalizers are later applied to the StateMachineInfo in
          // the order they were met.
          if (transformationInstance is IStateMachineFinalizer finalizer)
            finalizers.Add(finalizer);
          // Opening a group: for a state machine, a DeferredInstance is added for the original
          // body, which ends up after the group's transformations once reversed. Otherwise the
          // pending evolving transformation is flushed and an awaited instance is added. This
          // fails when the method is neither async-like nor enumerable.
          if (!groupOpen)
          {
            if (local.isStateMachine)
            {
              // This branch runs at most once per call: only a non-aware transformation closes a
              // group, and it also clears isStateMachine, so later groups take the other branch.
              deferredInstance = new AsyncMethodTransformer.DeferredInstance();
              local.instances.Add(deferredInstance);
            }
            else
            {
              if (local.pendingInstance != null)
                this.FlushPendingInstance(ref local);
              if (!this.TryAddAwaitedInstance(local.instances, local.method))
              {
                this.ReportConflict(transformationInstance, conflictingInstance, stateMachineInfo);
                return false;
              }
            }
            groupOpen = true;
          }
        }
        else
        {
          // The first non-aware transformation is kept for conflict messages and, unless the
          // evolving transformation was already flushed, triggers fetching it.
          if (!hasNonStateMachineAware)
          {
            hasNonStateMachineAware = true;
            conflictingInstance = transformationInstance;
            if (!local.pendingFlushed)
              local.pendingInstance = getEvolvingTransformation();
          }
          // A non-aware transformation ends the current group, so the closing instance
          // (placeholder or default) lands between the group and this transformation.
          if (groupOpen)
          {
            this.CloseGroup(ref local);
            groupOpen = false;
          }
          // Every earlier transformation is now treated as outside the state machine, so later
          // groups get awaited and default instances instead of deferred ones.
          local.isStateMachine = false;
        }
        // A still-pending evolving transformation is added just before this one in the backward
        // list, which puts it right after it once reversed; pendingFlushed keeps this to at most
        // once per call.
        if (local.pendingInstance != null)
          this.FlushPendingInstance(ref local);
        local.instances.Add((ITransformationInstance) transformationInstance);
      }
    }
    // A group still open at the start of the list is closed too, adding the placeholder or default
    // instance that becomes first after reversal.
    if (groupOpen)
      this.CloseGroup(ref local);
    // Finalizers run in collection order, so StateMachineInfoUpdater, when present, runs first.
    for (int index = 0; index < finalizers.Count; ++index)
      finalizers[index].ApplyTo(stateMachineInfo);
    // Only a state-machine group creates deferredInstance, and every way that group closes also
    // creates placeholderInstance, so both get their targets from one MoveNext restructuring.
    if (deferredInstance != null)
    {
      using (InstructionWriter instructionWriter = InstructionWriter.GetInstance())
      {
        RestructureResult instructionBlock = this.RestructureStateMachine(instructionWriter, stateMachineInfo, customAwaiterCount, requiresAwaitedTask, requiresAwaitedMethod);
        if (!instructionBlock.Success)
          return false;
        // The deferred slot gets the detached original MoveNext body; the placeholder gets the
        // state-machine transformation built from the same restructure result.
        deferredInstance.SetTarget(new AsyncMethodTransformer.OriginalBodyInstance(this.Task, instructionBlock.PrincipalBlock));
        local.placeholderInstance.SetTarget(new StateMachineTransformationInstance(this.Task, stateMachineInfo, instructionBlock));
      }
    }
    // Restores the original order, with the inserted instances in place.
    local.instances.Reverse();
    newTransformations = local.instances;
    return true;
  }

  /// <summary>
  /// True when a yield-resume-aware transformation comes before one that is not state-machine
  /// aware, except in enumerable methods, where the combination is allowed.
  /// </summary>
  private bool IsYieldResumeConflict(
    MethodBodyTransformationOptions options,
    bool hasNonYieldResumeAwareTransformation,
    MethodDefDeclaration method)
  {
    return ((options & MethodBodyTransformationOptions.YieldResumeAware) != MethodBodyTransformationOptions.None & hasNonYieldResumeAwareTransformation) && !this.stateMachineDetector.IsEnumerableMethod(method);
  }

  /// <summary>
  /// Closes a group outside a state machine: async-like methods get the async state machine
  /// rewriter's instance, and all others get the default instance.
  /// </summary>
  private void AddDefaultInstance(List<ITransformationInstance> newTransformations, MethodDefDeclaration method)
  {
    if (this.stateMachineDetector.IsSupportedAsyncLikeMethod(method))
      newTransformations.Add((ITransformationInstance) this.asyncStateMachineRewriter.CreateTransformationInstance());
    else
      newTransformations.Add((ITransformationInstance) this.defaultInstanceFactory.CreateInstance());
  }

  /// <summary>
  /// Async-like methods get an awaited-task instance and enumerable methods an awaited-method
  /// instance. The async-like test comes first, so a method passing both gets the awaited-task one.
  /// A method that is neither adds nothing and returns false.
  /// </summary>
  private bool TryAddAwaitedInstance(List<ITransformationInstance> newTransformations, MethodDefDeclaration method)
  {
    bool isAsync = this.stateMachineDetector.IsSupportedAsyncLikeMethod(method);
    bool flag = this.stateMachineDetector.IsEnumerableMethod(method);
    if (isAsync)
    {
      newTransformations.Add((ITransformationInstance) this.awaitedTaskFactory.CreateInstance());
      return true;
    }
    if (!flag)
      return false;
    newTransformations.Add((ITransformationInstance) this.awaitedMethodFactory.CreateInstance());
    return true;
  }

  /// <summary>
  /// Writes error LA0145 at the state machine's public method, naming the failing transformation.
  /// The third argument names the conflicting advice when one is known and is empty otherwise.
  /// </summary>
  private void ReportConflict(
    IDependencyTransformationInstance transformationInstance1,
    IDependencyTransformationInstance transformationInstance2,
    StateMachineInfo stateMachineInfo)
  {
    string messageArg3 = transformationInstance2 == null ? string.Empty : string.Format((IFormatProvider) CultureInfo.InvariantCulture, " Conflicting advice: \"{0}\".", new object[1]
    {
      (object) transformationInstance2.GetDisplayName()
    });
    Diagnostics2.ijb.Write((MessageLocation) (MetadataDeclaration) stateMachineInfo.PublicMethod, SeverityType.Error, "LA0145", (object) stateMachineInfo.PublicMethod, (object) transformationInstance1.GetDisplayName(), (object) messageArg3);
  }

  /// <summary>
  /// Splits a plain method body into leave and next blocks and detaches the principal block on
  /// success; a failed result is returned without detaching anything.
  /// </summary>
  protected IMethodBodyRestructureResult RestructureMethodBody(
    InstructionWriter writer,
    MethodDefDeclaration method)
  {
    IMethodBodyRestructureResult bodyRestructureResult = method.CreateMethodBodyRestructurer(MethodBodyRestructureOptions.CreateLeaveBlock | MethodBodyRestructureOptions.CreateNextBlock).Restructure(writer);
    if (bodyRestructureResult.Success)
      bodyRestructureResult.PrincipalBlock.Detach();
    return bodyRestructureResult;
  }

  /// <summary>
  /// Builds the MoveNext restructurer. customDataCount is the custom-awaiter count, requiresByRef
  /// turns on CanRequireByRefData, requiresAwaitedMethod turns on CanRequireAwaiterData, and the
  /// project flag adds FixAwaitTaskAfterAsTask. Example: one custom awaiter plus an awaited task
  /// gives count 1 and CanRequireByRefData alone.
  /// </summary>
  protected RestructureResult RestructureStateMachine(
    InstructionWriter writer,
    StateMachineInfo stateMachineInfo,
    int customDataCount,
    bool requiresByRef,
    bool requiresAwaitedMethod)
  {
    RestructureFlags infrastructureOptions = RestructureFlags.None;
    if (requiresByRef)
      infrastructureOptions |= RestructureFlags.CanRequireByRefData;
    if (requiresAwaitedMethod)
      infrastructureOptions |= RestructureFlags.CanRequireAwaiterData;
    if (this.fixAwaitTaskAfterAsTask)
      infrastructureOptions |= RestructureFlags.FixAwaitTaskAfterAsTask;
    RestructureResult instructionBlock = MethodBodyRestructureExtensions.CreateMoveNextMethodBodyRestructurer(stateMachineInfo, customDataCount, infrastructureOptions).Restructure(writer);
    // On success the principal block is detached from MoveNext, and a compiler-generated evolution
    // from the public method to MoveNext is recorded in the module's weaving symbols.
    if (instructionBlock.Success)
    {
      instructionBlock.PrincipalBlock.Detach();
      SymAspectModule.GetInstance(stateMachineInfo.PublicMethod.Module, true).Evolutions.Add((MetadataDeclaration) stateMachineInfo.PublicMethod, SymEvolutionKind.CompilerGenerated, (MetadataDeclaration) stateMachineInfo.MoveNextMethod);
    }
    return instructionBlock;
  }

  /// <summary>
  /// For a state machine the placeholder is stored in the shared state so the caller can fill it
  /// after restructuring; otherwise AddDefaultInstance closes the group.
  /// </summary>
  private void CloseGroup(ref AsyncMethodTransformer.TransformState local)
  {
    if (local.isStateMachine)
    {
      local.placeholderInstance = new AsyncMethodTransformer.DeferredInstance();
      local.instances.Add(local.placeholderInstance);
    }
    else
      this.AddDefaultInstance(local.instances, local.method);
  }

  /// <summary>
  /// Marks the evolving transformation as added, so neither fetching site requests it again.
  /// </summary>
  private void FlushPendingInstance(ref AsyncMethodTransformer.TransformState local)
  {
    local.instances.Add(local.pendingInstance);
    local.pendingInstance = null;
    local.pendingFlushed = true;
  }

  /// <summary>
  /// Placeholder whose real transformation is assigned after the list is built. Implement forwards
  /// to that target, so SetTarget must have been called first. It reports no options, so it adds no
  /// requirements of its own.
  /// </summary>
  protected class DeferredInstance : IMethodBodyTransformationInstance, ITransformationInstance
  {
    private IMethodBodyTransformationInstance target;

    public void Implement(MethodBodyTransformationContext context)
    {
      this.target.Implement(context);
    }

    public void SetTarget(IMethodBodyTransformationInstance transformation)
    {
      this.target = transformation;
    }

    public MethodBodyTransformationOptions GetOptions(
      MetadataDeclaration element,
      MethodSemantics semantic)
    {
      return MethodBodyTransformationOptions.None;
    }
  }

  /// <summary>
  /// Puts a block split off a method body into the body being woven, then redirects its returns to
  /// the context's leave target and return-value variable.
  /// </summary>
  protected class OriginalBodyInstance : IMethodBodyTransformationInstance, ITransformationInstance
  {
    private readonly AspectInfrastructureTask task;
    private readonly InstructionBlock originalBlock;

    public OriginalBodyInstance(AspectInfrastructureTask aspectInfrastructureTask, InstructionBlock originalInstructionBlock)
    {
      this.originalBlock = originalInstructionBlock;
      this.task = aspectInfrastructureTask;
    }

    public void Implement(MethodBodyTransformationContext context)
    {
      // A block from another body is copied, with its references to this and the arguments
      // relocated; a block from the same body is moved under the context's block.
      if (this.originalBlock.MethodBody != context.InstructionBlock.MethodBody)
        this.ImplementInOtherBody(context);
      else
        this.ImplementInSameBody(context);
    }

    private void ImplementInOtherBody(MethodBodyTransformationContext context)
    {
      using (InstructionWriter instance = InstructionWriter.GetInstance())
      {
        InstructionBlock instructionBlock;
        if (context.InstructionBlock.MethodBody == this.originalBlock.MethodBody)
        {
          context.InstructionBlock.MoveInstructionBlock(this.originalBlock, NodePosition.After, null);
          instructionBlock = this.originalBlock;
        }
        else
        {
          // Copies this and each argument into locals of the woven body; the relocated block is
          // given these locals in place of the instance and the arguments.
          MethodMapping methodMapping = context.MethodMapping;
          MethodMappingWriter writer = methodMapping.CreateWriter();
          InstructionBlock block = context.InstructionBlock.AddChildBlock(null, NodePosition.After, null);
          InstructionSequence defaultToken = block.AddInstructionSequence(null, NodePosition.After, null);
          instance.AttachInstructionSequence(defaultToken);
          // A hidden sequence point keeps the copying prologue out of debugger stepping.
          instance.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
          LocalVariableSymbol variable;
          // A static mapping has no instance, so variable stays null and the relocator gets no
          // this local.
          if (methodMapping.MethodMappingInformation.IsStatic)
          {
            variable = null;
          }
          else
          {
            variable = context.InstructionBlock.DefineLocalVariable(context.MethodMapping.InstanceType, "this");
            writer.EmitLoadInstance(true, instance);
            instance.EmitInstructionLocalVariable(OpCodeNumber.Stloc, variable);
          }
          LocalVariableSymbol[] localVariables;
          bool[] flagArray;
          bool flag = false;
          if (methodMapping.MethodSignature.ParameterCount > 0)
          {
            localVariables = new LocalVariableSymbol[methodMapping.MethodSignature.ParameterCount];
            flagArray = new bool[localVariables.Length];
            for (int index = 0; index < localVariables.Length; ++index)
            {
              ITypeSignature parameterType = context.MethodMapping.MethodSignature.GetParameterType(index);
              PointerTypeSignature signature;
              // When IsPointer detects a pointer, signature holds the pointer signature, and its
              // element type is used below.
              bool isPointer = parameterType.IsPointer(new bool?(true), out signature);
              // When the writer can take the argument's address, the local keeps the pointer type
              // and holds that address.
              if (isPointer && writer.CanLoadArgumentAddress)
              {
                localVariables[index] = context.InstructionBlock.DefineLocalVariable(parameterType, methodMapping.MethodMappingInformation.GetParameterName(index));
                writer.EmitLoadArgumentAddress(index, instance);
                instance.EmitInstructionLocalVariable(OpCodeNumber.Stloc, localVariables[index]);
              }
              else
              {
                // Otherwise the local has the element type and receives the loaded argument;
                // pointer parameters handled this way are flagged so their value is stored back in
                // a finally block.
                localVariables[index] = context.InstructionBlock.DefineLocalVariable(signature != null ? signature.ElementType : parameterType, methodMapping.MethodMappingInformation.GetParameterName(index));
                writer.EmitLoadArgument(index, instance);
                instance.EmitInstructionLocalVariable(OpCodeNumber.Stloc, localVariables[index]);
                if (isPointer)
                {
                  flagArray[index] = true;
                  flag = true;
                }
              }
            }
          }
          else
          {
            localVariables = null;
            flagArray = null;
          }
          instance.EmitNopIfNecessary();
          instance.DetachInstructionSequence();
          // BodyRelocator translates the original block into the target body using the this local,
          // the argument locals, the flags and the mapping's generic map; the result is appended
          // after the prologue.
          using (BodyRelocator restructurer = new BodyRelocator(this.originalBlock, context.InstructionBlock.MethodBody, variable, localVariables, flagArray, context.MethodMapping.GenericMap))
            instructionBlock = restructurer.Translate();
          context.InstructionBlock.AddChildBlock(instructionBlock, NodePosition.After, null);
          // A finally block is added when a flagged argument must be written back, or when a
          // non-static value-type instance must be stored back from its local.
          if (flag || context.MethodMapping.IsValueType && !context.MethodMapping.MethodMappingInformation.IsStatic)
          {
            InstructionBlock finallyBlock = context.InstructionBlock.AddChildBlock(null, NodePosition.After, null);
            instructionBlock.AddExceptionHandlerFinally(finallyBlock, NodePosition.After, null);
            InstructionSequence finallySequence = finallyBlock.AddInstructionSequence(null, NodePosition.After, null);
            instance.AttachInstructionSequence(finallySequence);
            instance.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
            if (flag)
            {
              for (int i = 0; i < flagArray.Length; ++i)
              {
                if (flagArray[i])
                {
                  int argumentIndex = i;
                  // argumentIndex is copied on each iteration so each lambda loads its own local
                  // when the store is emitted.
                  writer.EmitStoreByRefArgument(i, (Action<InstructionWriter>) (c => c.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, localVariables[argumentIndex])), instance);
                }
              }
            }
            // The value-type instance is reloaded from the this local with ldobj of
            // InstanceValueType and written back through EmitStoreInstance.
            if (context.MethodMapping.IsValueType && !context.MethodMapping.MethodMappingInformation.IsStatic)
              writer.EmitStoreInstance(false, instance, (Action<InstructionWriter>) (writer5 =>
              {
                writer5.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, variable);
                writer5.EmitInstructionType(OpCodeNumber.Ldobj, context.MethodMapping.InstanceValueType);
              }));
            instance.EmitInstruction(OpCodeNumber.Endfinally);
            instance.DetachInstructionSequence();
          }
        }
        // Returns inside the block become branches to the leave target that store into the
        // return-value variable; the last argument is true when either block is protected.
        using (InstructionReader reader = context.InstructionBlock.MethodBody.CreateInstructionReader())
          this.task.WeavingHelperInternal.RedirectReturnInstructions(reader, instance, instructionBlock, context.LeaveBranchTarget, context.ReturnValueVariable, this.originalBlock.IsProtected || instructionBlock.IsProtected);
      }
    }

    /// <summary>
    /// Moves the block under the context's block within the same body and redirects its returns,
    /// without copying this or the arguments.
    /// </summary>
    private void ImplementInSameBody(MethodBodyTransformationContext context)
    {
      context.InstructionBlock.AddChildBlock(this.originalBlock, NodePosition.After, null);
      using (InstructionReader reader = this.originalBlock.MethodBody.CreateInstructionReader())
      {
        using (InstructionWriter instance = InstructionWriter.GetInstance())
          this.task.WeavingHelperInternal.RedirectReturnInstructions(reader, instance, this.originalBlock, context.LeaveBranchTarget, context.ReturnValueVariable, this.originalBlock.IsProtected);
      }
    }

    public MethodBodyTransformationOptions GetOptions(
      MetadataDeclaration element,
      MethodSemantics semantic)
    {
      return MethodBodyTransformationOptions.None;
    }
  }

  /// <summary>
  /// Finalizer that calls FixUp on the state machine info with the project;
  /// TransformMethodBodyInstances adds it first for state machines.
  /// </summary>
  private class StateMachineInfoUpdater : IStateMachineFinalizer
  {
    private IProject project;

    public StateMachineInfoUpdater(IProject project)
    {
      this.project = project;
    }

    public void ApplyTo(StateMachineInfo stateMachineInfo)
    {
      stateMachineInfo.FixUp(this.project);
    }
  }

  /// <summary>
  /// Per-call state passed by reference to CloseGroup and FlushPendingInstance, so their updates
  /// reach TransformMethodBodyInstances.
  /// </summary>
  private struct TransformState
  {
    public bool isStateMachine;
    /// <summary>
    /// Set when a state-machine group closes, and targeted after restructuring together with the
    /// deferred original-body instance.
    /// </summary>
    public AsyncMethodTransformer.DeferredInstance placeholderInstance;
    public List<ITransformationInstance> instances;
    public AsyncMethodTransformer owner;
    public MethodDefDeclaration method;
    /// <summary>
    /// Evolving transformation waiting to be added; pendingFlushed becomes true once it is added
    /// and stays true for the rest of the call.
    /// </summary>
    public ITransformationInstance pendingInstance;
    public bool pendingFlushed;
  }
}
