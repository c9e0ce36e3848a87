/*
 * Registers every built-in weaving component of the aspect weaver with the plug-in base class:
 * aspect weavers, advice weavers, pointcut engines, dependency-attribute parsers, advice
 * analyzers, advice parameter bindings and a debugger enhancer. Each Bind call pairs a key type,
 * such as an aspect interface, advice attribute or pointcut type, with the implementation that
 * handles it. PlugInManager later asks plug-ins for a factory by key type in ascending Priority
 * order and keeps the first match. That order lets these bindings answer before the fallback
 * plug-ins, which pass 200 and 201 to the same base constructor.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
using PostSharp.Sdk.AspectWeaver.AdviceParameterBindings;
using PostSharp.Sdk.AspectWeaver.AdviceWeavers;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.AspectWeaver.DebuggerEnhancers;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.AspectWeaver.PointcutEngines;

namespace PostSharp.Sdk.AspectWeaver
{
  /// <summary>
  /// Sealed plug-in holding the standard mappings; all of its work happens in Initialize.
  /// </summary>
  public sealed class BuiltInAspectWeaverPlugIn : AspectWeaverPlugIn
  {
    /// <summary>
    /// Passes 100 to the base class, lower than the 200 and 201 of the fallback plug-ins, so that
    /// this plug-in is asked first for any type bound here.
    /// </summary>
    public BuiltInAspectWeaverPlugIn()
      : base(100)
    {
    }

    protected override void Initialize()
    {
      // Runs the base initialization before adding bindings, so these registrations are made on a
      // fully initialized plug-in.
      base.Initialize();

      // Aspect weavers are keyed by the aspect interface named as the first type argument, so an
      // aspect is matched through the interface it implements.
      this.BindAspectWeaver<IOnMethodBoundaryAspect, OnMethodBoundaryAspectWeaver>();
      this.BindAspectWeaver<IOnExceptionAspect, OnExceptionAspectWeaver>();
      this.BindAspectWeaver<ICompositionAspect, CompositionAspectWeaver>();
      this.BindAspectWeaver<ICustomAttributeIntroductionAspect, CustomAttributeIntroductionAspectWeaver>();
      this.BindAspectWeaver<IMethodInterceptionAspect, MethodInterceptionAspectWeaver>();
      this.BindAspectWeaver<ILocationInterceptionAspect, LocationInterceptionAspectWeaver>();
      // One weaver type serves two aspect interfaces; instance-location-initialized aspects are
      // woven by the location interception weaver.
      this.BindAspectWeaver<IOnInstanceLocationInitializedAspect, LocationInterceptionAspectWeaver>();
      this.BindAspectWeaver<IEventInterceptionAspect, EventInterceptionAspectWeaver>();
      this.BindAspectWeaver<IManagedResourceIntroductionAspect, ManagedResourceIntroductionAspectWeaver>();
      this.BindAspectWeaver<ILocationValidationAspect, LocationValidationAspectWeaver>();

      // All six method-boundary advice kinds, including resume and yield, share a single advice
      // weaver type.
      this.BindAdviceWeaver<OnMethodEntryAdvice, OnMethodBoundaryAdviceWeaver>();
      this.BindAdviceWeaver<OnMethodExitAdvice, OnMethodBoundaryAdviceWeaver>();
      this.BindAdviceWeaver<OnMethodSuccessAdvice, OnMethodBoundaryAdviceWeaver>();
      this.BindAdviceWeaver<OnMethodExceptionAdvice, OnMethodBoundaryAdviceWeaver>();
      this.BindAdviceWeaver<OnMethodResumeAdvice, OnMethodBoundaryAdviceWeaver>();
      this.BindAdviceWeaver<OnMethodYieldAdvice, OnMethodBoundaryAdviceWeaver>();

      // Both the plain and async invoke advices map to the method interception advice weaver.
      this.BindAdviceWeaver<OnMethodInvokeAdvice, MethodInterceptionAdviceWeaver>();
      this.BindAdviceWeaver<OnMethodInvokeAsyncAdvice, MethodInterceptionAdviceWeaver>();

      this.BindAdviceWeaver<IntroduceInterfaceAttribute, IntroduceInterfaceAdviceWeaver>();
      // Dynamic bindings are kept apart from attribute bindings; PlugInManager answers them from a
      // separate cache through GetDynamicAdviceWeaverFactory, while the same weaver type handles
      // both forms.
      this.BindDynamicAdviceWeaver<IntroduceInterfaceAdviceInstance, IntroduceInterfaceAdviceWeaver>();

      this.BindAdviceWeaver<IntroduceMemberAttribute, IntroduceMemberAdviceWeaver>();
      this.BindDynamicAdviceWeaver<IntroduceMethodAdviceInstance, IntroduceMemberAdviceWeaver>();

      this.BindAdviceWeaver<ImportMemberAttribute, ImportMemberAdviceWeaver>();
      // Location and method import advice instances both go to the member-import weaver that also
      // handles the ImportMemberAttribute form.
      this.BindDynamicAdviceWeaver<ImportLocationAdviceInstance, ImportMemberAdviceWeaver>();
      this.BindDynamicAdviceWeaver<ImportMethodAdviceInstance, ImportMemberAdviceWeaver>();

      this.BindAdviceWeaver<CopyCustomAttributesAttribute, CopyCustomAttributesAdviceWeaver>();

      this.BindAdviceWeaver<OnLocationGetValueAdvice, LocationInterceptionAdviceWeaver>();
      this.BindAdviceWeaver<OnLocationSetValueAdvice, LocationInterceptionAdviceWeaver>();
      this.BindAdviceWeaver<OnInstanceLocationInitializedAdvice, LocationInterceptionAdviceWeaver>();

      this.BindAdviceWeaver<OnEventAddHandlerAdvice, EventInterceptionAdviceWeaver>();
      this.BindAdviceWeaver<OnEventRemoveHandlerAdvice, EventInterceptionAdviceWeaver>();
      this.BindAdviceWeaver<OnEventInvokeHandlerAdvice, EventInterceptionAdviceWeaver>();
      this.BindAdviceWeaver<LocationValidationAdvice, LocationValidationAdviceWeaver>();

      this.BindAdviceWeaver<OnInstanceConstructedAdvice, OnInstanceConstructedAdviceWeaver>();
      this.BindAdviceWeaver<InitializeAspectInstanceAdvice, InitializeAspectInstanceAdviceWeaver>();
      this.BindAdviceWeaver<OnAspectsInitializedAdvice, OnAspectsInitializedAdviceWeaver>();

      // Pointcut engines are keyed by pointcut type; PlugInManager creates a fresh engine from the
      // matched factory on each request.
      this.BindPointcutEngine<MulticastPointcut, MulticastPointcutEngine>();
      this.BindPointcutEngine<SelfPointcut, SelfPointcutEngine>();
      this.BindPointcutEngine<MethodPointcut, MethodPointcutEngine>();
      this.BindPointcutEngine<SignaturePointcut, SignaturePointcutEngine>();
      this.BindPointcutEngine<MatchPointcut, MatchPointcutEngine>();

      // Dependency attributes, including ProvideAspectRoleAttribute, are each paired with the
      // parser that reads them.
      this.BindAspectDependencyAttributeParser<AspectTypeDependencyAttribute, AspectTypeDependencyAttributeParser>();
      this.BindAspectDependencyAttributeParser<AspectRoleDependencyAttribute, AspectRoleDependencyAttributeParser>();
      this.BindAspectDependencyAttributeParser<AspectEffectDependencyAttribute, AspectEffectDependencyAttributeParser>
        ();
      this.BindAspectDependencyAttributeParser<ProvideAspectRoleAttribute,
        ProvideAspectRoleDependencyAttributeParser>();
      this.BindAspectDependencyAttributeParser<AdviceDependencyAttribute, AdviceDependencyAttributeParser>();

      // Advice analyzers are keyed by the attribute that asks for that kind of analysis.
      this.BindAdviceAnalyzerFactory<RequiresMethodExecutionAdviceAnalysisAttribute, MethodExecutionAdviceAnalyzer>();
      this.BindAdviceAnalyzerFactory<RequiresMethodInterceptionAdviceAnalysisAttribute,
        MethodInterceptionAdviceAnalyzer>();
      this.BindAdviceAnalyzerFactory<RequiresLocationInterceptionAdviceAnalysisAttribute,
        LocationInterceptionAdviceAnalyzer>();
      this.BindAdviceAnalyzerFactory<RequiresEventInterceptionAdviceAnalysisAttribute,
        EventInterceptionAdviceAnalyzer>();
      this.BindAdviceAnalyzerFactory<RequiresCreateInstanceAnalysisAttribute, CreateInstanceAdviceAnalyzer>();

      // Each attribute that can mark an advice parameter is paired with the factory that supplies
      // that parameter's value.
      this.BindAdviceParameterBinding<FlowBehaviorAttribute, FlowBehaviorParameterBindingFactory>();
      this.BindAdviceParameterBinding<AwaiterAttribute, AwaiterParameterBindingFactory>();
      this.BindAdviceParameterBinding<StateAttribute, StateParameterBindingFactory>();
      this.BindAdviceParameterBinding<DeclarationIdentifierAttribute, DeclarationIdentifierParameterBindingFactory>();
      this.BindAdviceParameterBinding<ArgumentAttribute, ArgumentParameterBindingFactory>();
      this.BindAdviceParameterBinding<LocationValueAttribute, LocationValueParameterBindingFactory>();
      this.BindAdviceParameterBinding<ThisAttribute, ThisParameterBindingFactory>();
      this.BindAdviceParameterBinding<ArgumentsAttribute, ArgumentsParameterBindingFactory>();
      this.BindAdviceParameterBinding<BindingAttribute, BindingParameterBindingFactory>();
      this.BindAdviceParameterBinding<DeclarationNameAttribute, DeclarationNameParameterBindingFactory>();
      this.BindAdviceParameterBinding<AwaitedTaskAttribute, AwaitedTaskParameterBindingFactory>();
      this.BindAdviceParameterBinding<AwaitedMethodAttribute, AwaitedMethodParameterBindingFactory>();
      this.BindAdviceParameterBinding<ReturnValueAttribute, ReturnValueParameterBindingFactory>();
      this.BindAdviceParameterBinding<CurrentTaskAttribute, CurrentTaskParameterBindingFactory>();
      this.BindAdviceParameterBinding<AsyncCallIdAttribute, AsyncCallIdParameterBindingFactory>();

      // IntroduceInterfaceAttribute is also bound as an advice weaver key above; here it selects
      // the debugger enhancer.
      this.BindDebuggerAttributeEnhancer<IntroduceInterfaceAttribute, IntroduceInterfaceDebuggerAspectEnhancer>();
    }
  }
}
