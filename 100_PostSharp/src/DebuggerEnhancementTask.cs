/*
 * Records method-body moves and binding methods reported during weaving, then at Execute links
 * each chain of moves with debugger attributes and runs debugger enhancers over annotated elements
 * and aspect types. Initialize must run first: it resolves the three attribute constructors, the
 * default enhancer and the provider, and creates the two lists that MoveMethodBody and
 * SetBindingMethod append to. When IsDisabled is set, those two calls record nothing, so Execute
 * adds no link attributes, and WrapTrampolineWithFinally emits only a nop with a hidden sequence
 * point instead of building a try/finally.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using AspectBehaviors = PostSharp.Aspects.Internals.DebuggerStepOverAspectBehavior;
using Attr = PostSharp.Aspects.Internals;

/// <summary>
/// Implements <see cref="IDebuggerExtensibilityService"/>. The <see cref="Task.Execute"/> method makes all changes to metadata according 
/// to queries.
/// </summary>
internal sealed class DebuggerEnhancementTask : Task, IDebuggerExtensibilityService, INotifyMoveMethodBodyService
{
  /// <summary>
  /// Used by Enhance for every target that is not a type definition.
  /// </summary>
  private IDebuggerAspectEnhancer noOpEnhancer;
  private DebuggerEnhancerProvider aspectWeaverService;
  /// <summary>
  /// Resolved once through the module cache; Execute uses these three constructors to build the
  /// link attributes.
  /// </summary>
  private IMethod debuggerTargetMethodAttributeConstructor;
  private IMethod debuggerSourceMethodAttributeConstructor;
  private IMethod debuggerBindingMethodAttributeConstructor;

  /// <summary>
  /// Filled in call order by MoveMethodBody and SetBindingMethod and read only in Execute.
  /// </summary>
  private List<MethodMove> movedMethods;
  private List<MethodBinding> bindingMethods;
  private ITypeSignature attribute;
  /// <summary>
  /// May be null; Execute then returns before enhancing aspect types.
  /// </summary>
  private ITypeHierarchyService hierarchyService;

  /// <summary>
  /// Checked on each recording call, not in Execute, so moves recorded before it was set are still
  /// linked.
  /// </summary>
  public bool IsDisabled { get; set; }

  protected override void Initialize()
  {
    ModuleDeclaration curModule = this.Project.Module;
    this.debuggerTargetMethodAttributeConstructor = curModule.Cache.GetItem(() => curModule.FindMethod(
         (INamedType)curModule.FindType(typeof(Attr.DebuggerTargetMethodAttribute)), ".ctor"));
    this.debuggerSourceMethodAttributeConstructor = curModule.Cache.GetItem(() => curModule.FindMethod(
         (INamedType)curModule.FindType(typeof(Attr.DebuggerSourceMethodAttribute)), ".ctor"));
    this.debuggerBindingMethodAttributeConstructor = curModule.Cache.GetItem(() => curModule.FindMethod(
         (INamedType)curModule.FindType(typeof(Attr.DebuggerBindingMethodAttribute)), ".ctor"));

    this.noOpEnhancer = new DefaultDebuggerEnhancer();
    this.noOpEnhancer.Initialize(curModule);

    this.attribute = curModule.FindType(typeof(Attribute));

    this.aspectWeaverService = DebuggerEnhancerProvider.GetInstance(this.Project);

    this.hierarchyService = this.Project.GetService<ITypeHierarchyService>(false);

    this.movedMethods = new List<MethodMove>();
    this.bindingMethods = new List<MethodBinding>();
  }

  public override bool Execute()
  {
    ModuleDeclaration ourModule = this.Project.Module;
    HashSet<MethodDefDeclaration> allSourceMethods = new HashSet<MethodDefDeclaration>();
    Dictionary<MethodDefDeclaration, MethodDefDeclaration> srcTrgIndex = new Dictionary<MethodDefDeclaration, MethodDefDeclaration>();
    Dictionary<MethodDefDeclaration, MethodDefDeclaration> trgSrcIndex = new Dictionary<MethodDefDeclaration, MethodDefDeclaration>();

    // If one source is recorded twice, the later target replaces the earlier one in srcTrgIndex.
    foreach (var mm in this.movedMethods)
    {
      srcTrgIndex[mm.SourceMethod] = mm.TargetMethod;
      trgSrcIndex[mm.TargetMethod] = mm.SourceMethod;
      allSourceMethods.Add(mm.SourceMethod);
    }

    // Chain heads are sources that are never the target of another move. Example: moves A→B and
    // B→C give sources {A, B} and targets {B, C}, so only A is a head.
    var finalSrcOnly = new HashSet<MethodDefDeclaration>();
    foreach (var srcMethod in allSourceMethods)
    {
      if (!trgSrcIndex.ContainsKey(srcMethod))
        finalSrcOnly.Add(srcMethod);
    }

    var chain = new List<MethodDefDeclaration>();
    foreach (var finalSrc in finalSrcOnly)
    {
      var src = srcTrgIndex[finalSrc];
      chain.Add(finalSrc);

      // Follows targets until a method has no further move; for A→B→C this builds the chain [A, B,
      // C], and the first failed TryGetValue ends the loop.
      do
      {
        chain.Add(src);
      }
      while (srcTrgIndex.TryGetValue(src, out src));

      // Point the final source directly to the last target of the chain.
      srcTrgIndex[finalSrc] = chain[chain.Count - 1];
      // Every chain member, the head included, now maps back to the head, so a binding registered
      // on A, B or C is grouped under A.
      for (int n = 0; n < chain.Count; n++)
      {
        trgSrcIndex[chain[n]] = finalSrc;
      }

      // Cleared so the list can be reused for the next head.
      chain.Clear();
    }

    // Index binding methods by their final source.
    var tsBindings = new MultiDictionary<MethodDefDeclaration, MethodDefDeclaration>();
    foreach (var bind in this.bindingMethods)
    {
      MethodDefDeclaration newSource;
      // Bindings whose source method is not in any chain of moves are dropped.
      if (trgSrcIndex.TryGetValue(bind.SourceMethod, out newSource))
      {
        tsBindings.Add(newSource, bind.BindingMethod);
      }
    }

    foreach (var finalSrc in finalSrcOnly)
    {
      var newSource = srcTrgIndex[finalSrc];
      // Empty when no binding was grouped under this head.
      var bindings = tsBindings[finalSrc].ToArray();

      // Attach custom attributes directing the debugger.
      var backLink = new CustomAttributeDeclaration(this.debuggerTargetMethodAttributeConstructor);
      // The target attribute goes on the head and names the last target, and the source attribute
      // below goes on that target and names the head. For A→B→C, A gets a target attribute naming
      // C and C a source attribute naming A; B gets neither.
      backLink.ConstructorArguments.Add(new MemberValuePair(MemberKind.Parameter, 0, "",
          new SerializedValue(new MethodReferenceSerializer(ourModule), newSource)));
      finalSrc.CustomAttributes.Add(backLink);

      var forwardLink = new CustomAttributeDeclaration(this.debuggerSourceMethodAttributeConstructor);
      forwardLink.ConstructorArguments.Add(new MemberValuePair(MemberKind.Parameter, 0, "",
          new SerializedValue(new MethodReferenceSerializer(ourModule), finalSrc)));
      newSource.CustomAttributes.Add(forwardLink);

      for (int n = 0; n < bindings.Length; n++)
      {
        var bindingLink = new CustomAttributeDeclaration(this.debuggerBindingMethodAttributeConstructor);
        // One binding attribute per grouped binding, each placed on the head.
        bindingLink.ConstructorArguments.Add(new MemberValuePair(MemberKind.Parameter, 0, "",
          new SerializedValue(new MethodReferenceSerializer(ourModule), bindings[n])));
        finalSrc.CustomAttributes.Add(bindingLink);
      }
    }

    // Enhance types annotated with [RequiresDebuggerEnhancement]
    var enhancementService = this.Project.GetService<IAnnotationRepositoryService>(false);
    // Without the annotation repository the method returns here, so aspect types are not enhanced
    // either.
    if (enhancementService == null)
      return true;

    var e1 = enhancementService.GetAnnotationsOfType(
        ourModule.FindType(typeof(Attr.RequiresDebuggerEnhancementAttribute)).GetTypeDefinition(BindingOptions.Default), true, true);
    while (e1.MoveNext())
    {
      IType type = e1.Current.TargetElement as IType;
      // The step-over behavior comes from the annotation's first constructor argument.
      var enhanceDirection = (Attr.DebuggerStepOverAspectBehavior)e1.Current.Value.ConstructorArguments[0].Value.Value;

      // When the annotated type derives from Attribute, every element that attribute type is
      // applied to is enhanced, with the attribute type passed as the aspect; otherwise the
      // annotated element itself is enhanced.
      if (type != null && type.IsAssignableTo(this.attribute.TranslateType(type.Module)))
      {
        var e2 = enhancementService.GetAnnotationsOfType((TypeDefDeclaration)e1.Current.TargetElement, false, false);
        while (e2.MoveNext())
          Enhance(e2.Current.TargetElement, enhanceDirection, type);
      }
      else
      {
        Enhance(e1.Current.TargetElement, enhanceDirection, type);
      }
    }

    // Enhance aspect types.
    if (this.hierarchyService == null)
      return true;

    // Every type in the module deriving from IAspect is offered to the provider with Passthrough
    // behavior; types without an enhancer are skipped silently, unlike in Enhance, which reports
    // an error.
    var e1_1 = this.hierarchyService.GetDerivedTypesEnumerator(
      this.Project.Module.FindType(typeof(IAspect)).GetTypeDefinition(BindingOptions.Default), true, this.Project.Module);

    while (e1_1.MoveNext())
    {
      var en = aspectWeaverService.GetDebuggerAspectEnhancer(e1_1.Current);

      if (en != null)
        en.Enhance(e1_1.Current, AspectBehaviors.Passthrough);
    }

    return true;
  }

  /// <summary>
  /// A type definition needs an enhancer specific to asp; when the provider has none, error LA0161
  /// is reported against asp and nothing is enhanced. Any other target, such as a method, uses the
  /// default enhancer created in Initialize.
  /// </summary>
  void Enhance(MetadataDeclaration enhancemendTarget, AspectBehaviors enhanceDirection, IType asp)
  {
    IDebuggerAspectEnhancer enhancer;

    if (enhancemendTarget is TypeDefDeclaration)
    {
      enhancer = this.aspectWeaverService.GetDebuggerAspectEnhancer(asp);
      if (enhancer == null)
      {
        Diagnostics2.Source.Write((IMetadataDeclaration)asp, SeverityType.Error, "LA0161", new object[] { asp.GetDisplayName() });
        return;
      }
    }
    else
    {
      enhancer = this.noOpEnhancer;
    }

    enhancer.Enhance(enhancemendTarget, enhanceDirection);
  }

  /// <summary>
  /// Only recorded here; Execute adds the binding attribute, and only when sourceMethod takes part
  /// in a recorded move.
  /// </summary>
  public void SetBindingMethod(MethodDefDeclaration sourceMethod, MethodDefDeclaration bindingMethod)
  {
    if (this.IsDisabled)
      return;

    this.bindingMethods.Add(new MethodBinding(sourceMethod, bindingMethod));
  }

  /// <summary>
  /// Recorded for Execute, which merges consecutive moves into one link from the first source to
  /// the last target.
  /// </summary>
  public void MoveMethodBody(MethodDefDeclaration sourceMethod, MethodDefDeclaration targetMethod)
  {
    if (this.IsDisabled)
      return;

    this.movedMethods.Add(new MethodMove(sourceMethod, targetMethod));
  }

  /// <summary>
  /// Both branches add a nop carrying a special sequence point. The disabled branch keeps the body
  /// as is apart from one extra nesting level, while the enabled branch puts the whole body into a
  /// try block with a finally handler.
  /// </summary>
  public void WrapTrampolineWithFinally(MethodDefDeclaration sourceMethod)
  {
    if (this.IsDisabled)
    {
      // Just move instruction blocks down and insert one extra nop.

      // Create top-level block.
      sourceMethod.MethodBody.RootInstructionBlock = sourceMethod.MethodBody.RootInstructionBlock.Nest();

      // Create lower-level block
      var container = sourceMethod.MethodBody.RootInstructionBlock.AddChildBlock();
      // The nop sits in its own block under the new root, next to the nested original body, and
      // the hidden sequence point ties it to no source line.
      var trampolineSequence = container.AddInstructionSequence();

      using (InstructionWriter writer = InstructionWriter.GetInstance())
      {
        writer.AttachInstructionSequence(trampolineSequence);
        writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
        writer.EmitInstruction(OpCodeNumber.Nop);
        writer.DetachInstructionSequence();
      }
    }
    else
    {
      // Return instructions become leave branches to the leave block, because a protected block
      // cannot be exited with ret; the entry block created here receives the trampoline marker.
      var restructurer = sourceMethod.CreateMethodBodyRestructurer(MethodBodyRestructureOptions.ChangeReturnInstructions |
                                                            MethodBodyRestructureOptions.UseLeave |
                                                            MethodBodyRestructureOptions.CreateEntryBlock |
                                                            MethodBodyRestructureOptions.CreateLeaveBlock);
      using (InstructionWriter writer = InstructionWriter.GetInstance())
      {
        var result = restructurer.Restructure(writer);

        // Wrap the trampoline in a finally block.
        var trampolineSequence = result.EntryBlock.AddInstructionSequence();
        writer.AttachInstructionSequence(trampolineSequence);
        writer.EmitSymbolSequencePoint(SymbolSequencePoint.TrampolineWithFinally);
        writer.EmitInstruction(OpCodeNumber.Nop);
        writer.DetachInstructionSequence();

        // The finally body is a marked nop followed by endfinally, which CIL requires to close a
        // finally handler.
        var finallyBlock = sourceMethod.MethodBody.CreateInstructionBlock();
        result.PrincipalBlock.AddExceptionHandlerFinally(finallyBlock);

        var finallyInstSeq = finallyBlock.AddInstructionSequence();
        writer.AttachInstructionSequence(finallyInstSeq);
        writer.EmitSymbolSequencePoint(SymbolSequencePoint.Finally);
        writer.EmitInstruction(OpCodeNumber.Nop);
        writer.EmitInstruction(OpCodeNumber.Endfinally);
        writer.DetachInstructionSequence();
      }
    }
  }

  /// <summary>
  /// One recorded move of a method body from SourceMethod to TargetMethod.
  /// </summary>
  private struct MethodMove
  {
    private readonly MethodDefDeclaration sourceMethod;
    private readonly MethodDefDeclaration targetMethod;

    public MethodDefDeclaration SourceMethod => this.sourceMethod;
    public MethodDefDeclaration TargetMethod => this.targetMethod;

    public MethodMove(MethodDefDeclaration sourceMethod, MethodDefDeclaration targetMethod)
    {
      this.sourceMethod = sourceMethod;
      this.targetMethod = targetMethod;
    }
  }

  /// <summary>
  /// One binding method recorded for a source method; Execute groups it under the head of the chain
  /// that contains that source.
  /// </summary>
  public struct MethodBinding
  {
    private readonly MethodDefDeclaration sourceMethod;
    private readonly MethodDefDeclaration bindingMethod;

    public MethodDefDeclaration SourceMethod => this.sourceMethod;
    public MethodDefDeclaration BindingMethod => this.bindingMethod;

    public MethodBinding(MethodDefDeclaration sourceMethod, MethodDefDeclaration bindingMethod)
    {
      this.sourceMethod = sourceMethod;
      this.bindingMethod = bindingMethod;
    }
  }
}
