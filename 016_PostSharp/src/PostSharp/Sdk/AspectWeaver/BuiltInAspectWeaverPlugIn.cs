/*
 * Registers the aspect weaving pieces built into the core with the weaving system. On Initialize,
 * after base setup, it pairs aspect interfaces with aspect weavers, advice attributes and dynamic
 * advice instance types with advice weavers, pointcut types with pointcut engines, dependency
 * attributes with the parsers that turn them into conditions, analysis-request attributes with
 * advice analyzers, and attributes on advice parameters with binding factories. Each Bind call
 * pairs its first type argument with its second, and one weaver or factory type may serve several
 * keys.
 */
namespace PostSharp.Sdk.AspectWeaver
{
    // <summary>
    // Aspect weaving system built in the PostSharp core.
    // </summary>
    // <remarks>
    // This class is not marked 'internal' or 'private' because it is loaded dynamically
    // using reflection.
    // </remarks>
    public sealed class BuiltInAspectWeaverPlugIn : AspectWeaverPlugIn
    {
        public BuiltInAspectWeaverPlugIn()
            : base(100)
        { }

        protected override void Initialize()
        {
            base.Initialize();

            // Aspect interfaces, each paired with the weaver type named second; for example
            // IManagedResourceIntroductionAspect goes to ManagedResourceIntroductionWeaver.
            this.BindAspectWeaver<PostSharp.Aspects.IOnMethodBoundaryAspect, OnMethodBoundaryAspectWeaver>();
            this.BindAspectWeaver<PostSharp.Aspects.IOnExceptionAspect, OnExceptionAspectWeaver>();
            this.BindAspectWeaver<PostSharp.Aspects.ICompositionAspect, CompositionAspectWeaver>();
            this.BindAspectWeaver<PostSharp.Aspects.IExternalAspect, ExternalAspectWeaver>();
            this.BindAspectWeaver<PostSharp.Aspects.ICustomAttributeIntroductionAspect, CustomAttributeIntroductionAspectWeaver>();
            this.BindAspectWeaver<PostSharp.Aspects.IMethodInterceptionAspect, MethodInterceptionAspectWeaver>();
            this.BindAspectWeaver<PostSharp.Aspects.ILocationInterceptionAspect, LocationInterceptionAspectWeaver>();
            this.BindAspectWeaver<PostSharp.Aspects.IEventInterceptionAspect, EventInterceptionAspectWeaver>();
            this.BindAspectWeaver<PostSharp.Aspects.IManagedResourceIntroductionAspect, ManagedResourceIntroductionWeaver>();
            this.BindAspectWeaver<PostSharp.Aspects.ILocationValidationAspect, LocationValidationAspectWeaver>();

            // All six method-boundary advice kinds, entry through yield, share
            // MethodBoundaryAdviceWeaver, while OnMethodInvokeAdvice has its own
            // MethodInvokeAdviceWeaver.
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.OnMethodEntryAdvice, MethodBoundaryAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.OnMethodExitAdvice, MethodBoundaryAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.OnMethodSuccessAdvice, MethodBoundaryAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.OnMethodExceptionAdvice, MethodBoundaryAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.OnMethodResumeAdvice, MethodBoundaryAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.OnMethodYieldAdvice, MethodBoundaryAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.OnMethodInvokeAdvice, MethodInvokeAdviceWeaver>();
            // Introduction and import advices are bound twice, once by attribute through
            // BindAdviceWeaver and once by advice instance type through BindDynamicAdviceWeaver,
            // both going to the same weaver; ImportMemberAdviceWeaver takes two instance types,
            // one for locations and one for methods.
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.IntroduceInterfaceAttribute, IntroduceInterfaceAdviceWeaver>();
            this.BindDynamicAdviceWeaver<PostSharp.Aspects.Advices.IntroduceInterfaceAdviceInstance, IntroduceInterfaceAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.IntroduceMemberAttribute, IntroduceMemberWeaver>();
            this.BindDynamicAdviceWeaver<PostSharp.Aspects.Advices.IntroduceMethodAdviceInstance, IntroduceMemberWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.ImportMemberAttribute, ImportMemberAdviceWeaver>();
            this.BindDynamicAdviceWeaver<PostSharp.Aspects.Advices.ImportLocationAdviceInstance, ImportMemberAdviceWeaver>();
            this.BindDynamicAdviceWeaver<PostSharp.Aspects.Advices.ImportMethodAdviceInstance, ImportMemberAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.CopyCustomAttributesAttribute, CopyCustomAttributesAdviceWeaver>();
            // Location get and set advices share LocationAdviceWeaver, and the three event handler
            // advices share EventAdviceWeaver.
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.OnLocationGetValueAdvice, LocationAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.OnLocationSetValueAdvice, LocationAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.OnEventAddHandlerAdvice, EventAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.OnEventRemoveHandlerAdvice, EventAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.OnEventInvokeHandlerAdvice, EventAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.LocationValidationAdvice, LocationValidationAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.OnInstanceConstructedAdvice, InstanceConstructedAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.InitializeAspectInstanceAdvice, InitializationReasonAdviceWeaver>();
            this.BindAdviceWeaver<PostSharp.Aspects.Advices.OnAspectsInitializedAdvice, AspectInitializationAdviceWeaver>();

            // Three pointcut types, each paired with its own engine; MulticastPointcut goes to
            // MemberPointcutEngine.
            this.BindPointcutEngine<PostSharp.Aspects.Advices.MulticastPointcut, MemberPointcutEngine>();
            this.BindPointcutEngine<PostSharp.Aspects.Advices.SelfPointcut, SelfPointcutEngine>();
            this.BindPointcutEngine<PostSharp.Aspects.Advices.MethodPointcut, MethodPointcutEngine>();

            this.BindAspectDependencyAttributeParser<PostSharp.Aspects.Dependencies.AspectTypeDependencyAttribute, AspectTypeDependencyAttributeParser>();
            this.BindAspectDependencyAttributeParser<PostSharp.Aspects.Dependencies.AspectRoleDependencyAttribute, AspectRoleDependencyAttributeParser>();
            this.BindAspectDependencyAttributeParser<PostSharp.Aspects.Dependencies.AspectEffectDependencyAttribute, AspectEffectDependencyAttributeParser>();
            this.BindAspectDependencyAttributeParser<PostSharp.Aspects.Dependencies.ProvideAspectRoleAttribute, ProvideAspectRoleAttributeParser>();
            // AdviceDependencyAttribute is parsed by AdviceDependencyAttributeParser, which yields
            // an AdviceHandlerNameCondition that matches ProvidedByAdviceDependency entries by
            // advice name.
            this.BindAspectDependencyAttributeParser<PostSharp.Aspects.Dependencies.AdviceDependencyAttribute, AdviceDependencyAttributeParser>();

            // Each analysis-request attribute selects one analyzer, covering method execution,
            // method interception, location interception, event interception and instance
            // creation.
            this.BindAdviceAnalyzerFactory<PostSharp.Aspects.Internals.RequiresMethodExecutionAdviceAnalysisAttribute, MethodExecutionAdviceAnalyzer>();
            this.BindAdviceAnalyzerFactory<PostSharp.Aspects.Internals.RequiresMethodInterceptionAdviceAnalysisAttribute, MethodInterceptionAdviceAnalyzer>();
            this.BindAdviceAnalyzerFactory<PostSharp.Aspects.Internals.RequiresLocationInterceptionAdviceAnalysisAttribute, LocationInterceptionAdviceAnalyzer>();
            this.BindAdviceAnalyzerFactory<PostSharp.Aspects.Internals.RequiresEventInterceptionAdviceAnalysisAttribute, EventInterceptionAdviceAnalyzer>();
            this.BindAdviceAnalyzerFactory<PostSharp.Aspects.Internals.RequiresCreateInstanceAnalysisAttribute, CreateInstanceAdviceAnalyzer>();

            // Attributes placed on advice parameters, each paired with a binding factory; several
            // pairs do not share a name stem, such as AwaiterAttribute with StateBindingFactory,
            // StateAttribute with StateBindingFactory2, ValueAttribute with
            // PropertyBindingFactory, ThisAttribute with DefaultAdviceParameterBindingFactory,
            // BindingAttribute with StaticFieldBindingFactory and DeclarationNameAttribute with
            // StringBindingFactory.
            this.BindAdviceParameterBinding<PostSharp.Aspects.Advices.FlowBehaviorAttribute, FlowBehaviorBindingFactory>();
            this.BindAdviceParameterBinding<PostSharp.Aspects.Advices.AwaiterAttribute, StateBindingFactory>();
            this.BindAdviceParameterBinding<PostSharp.Aspects.Advices.StateAttribute, StateBindingFactory2>();
            this.BindAdviceParameterBinding<PostSharp.Aspects.Advices.DeclarationIdentifierAttribute, DeclarationIdentifierBindingFactory>();
            this.BindAdviceParameterBinding<PostSharp.Aspects.Advices.ArgumentAttribute, ArgumentBindingFactory>();
            this.BindAdviceParameterBinding<PostSharp.Aspects.Advices.ValueAttribute, PropertyBindingFactory>();
            this.BindAdviceParameterBinding<PostSharp.Aspects.Advices.ThisAttribute, DefaultAdviceParameterBindingFactory>();
            this.BindAdviceParameterBinding<PostSharp.Aspects.Advices.BindingAttribute, StaticFieldBindingFactory>();
            this.BindAdviceParameterBinding<PostSharp.Aspects.Advices.DeclarationNameAttribute, StringBindingFactory>();
        }
    }
}
