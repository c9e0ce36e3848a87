/*
 * Weaves event interception aspects. Initialize runs once per weaver: it resolves the aspect
 * type's overrides of the three IEventInterceptionAspect advice methods, analyzes each for
 * optimizations, counts saved lines for advices whose join point can be omitted, and builds one
 * EventInterceptionWeaver that all instances share. Each instance puts a null transformation on
 * its event and that weaver's transformation on every accessor except the fire accessor. The
 * weaver also adds the event-interception license requirement.
 */
using System.Collections.Generic;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Aspects.Configuration;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.Collections;
using PostSharp.Extensibility;
using System.Reflection;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.User.Metrics;

class EventInterceptionAspectWeaver : EventLevelAspectWeaver
{
    private static readonly EventInterceptionAspectConfigurationAttribute defaultConfiguration = new EventInterceptionAspectConfigurationAttribute();

    private AspectMethodReferences methodReferences;
    private EventInterceptionWeaver eventInterception;

    public EventInterceptionAspectWeaver()
        : base(defaultConfiguration)
    {}

    protected override void Initialize()
    {
        base.Initialize();

        // Event interception turns off the runtime reflection object; this is set after
        // base.Initialize has run.
        this.RequiresRuntimeReflectionObject = false;

        ModuleDeclaration module = AspectWeaverTask.Project.Module;
        // The factory runs only when the module cache has no such item yet, so the three method
        // lookups are shared through the cache.
        this.methodReferences = module.Cache.GetItem(() => new AspectMethodReferences(module));

        // Each reference is what FindOverride resolves on the aspect type for one interface
        // advice; its Method goes to the analyzer and the reference itself to the weaver.
        GenericMethodReference addMethod = this.methodReferences.OnAddHandler.FindOverride(this.AspectType);
        GenericMethodReference removeMethod = this.methodReferences.OnRemoveHandler.FindOverride(this.AspectType);
        GenericMethodReference invokeMethod = this.methodReferences.OnInvokeHandler.FindOverride(this.AspectType);

        // Count optimized joinpoints.
        EventInterceptionAdviceOptimizations addOptimizations = EventInterceptionAdviceAnalyzer.GetEventInterceptionOptimizations(this, addMethod.Method);
        EventInterceptionAdviceOptimizations removeOptimizations = EventInterceptionAdviceAnalyzer.GetEventInterceptionOptimizations(this, removeMethod.Method);
        EventInterceptionAdviceOptimizations invokeOptimizations = EventInterceptionAdviceAnalyzer.GetEventInterceptionOptimizations(this, invokeMethod.Method);

        // Only the OmitJoinPoint bit counts: if the analyzer reports it for the add advice, that
        // method adds once to the lines-saved metric.
        if ((addOptimizations & EventInterceptionAdviceOptimizations.OmitJoinPoint) != 0)
            this.IncrementLinesOfCodeSaved(addMethod.Method);
        if ((removeOptimizations & EventInterceptionAdviceOptimizations.OmitJoinPoint) != 0)
            this.IncrementLinesOfCodeSaved(removeMethod.Method);
        if ((invokeOptimizations & EventInterceptionAdviceOptimizations.OmitJoinPoint) != 0)
            this.IncrementLinesOfCodeSaved(invokeMethod.Method);

        // Each advice reference is paired with its own optimizations; this single weaver serves
        // every instance's CreateTransformation.
        this.eventInterception = new EventInterceptionWeaver(this, this.GetAspectDisplayName(),
            addMethod, addOptimizations, removeMethod, removeOptimizations, invokeMethod, invokeOptimizations);

        // Apply effects that cannot be composed.
        this.ApplyWaivedEffects(this.eventInterception);

        // Update metrics
        if (!this.IsPostSharpCreate())
            UsedFeatures.Set.AddIfAbsent("EventInterceptionAspect");
    }

    public override void PopulateLicenseRequirements(IList<LicenseRequirement> requirements)
    {
        // Base requirements are kept and event interception is added to them.
        base.PopulateLicenseRequirements(requirements);
        requirements.Add(LicenseRequirement.EventInterception);
    }

    protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
    {
        return new EventInterceptionAspectWeaverInstance(this, aspectInstanceInfo);
    }

    private class EventInterceptionAspectWeaverInstance : EventLevelAspectWeaverInstance
    {
        private readonly EventInterceptionAspectWeaver aspectWeaver;

        public EventInterceptionAspectWeaverInstance(EventInterceptionAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
            : base(aspectWeaver, aspectInstanceInfo)
        {
            this.aspectWeaver = aspectWeaver;
        }

        public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
        {
            EventDeclaration targetElement = (EventDeclaration)TargetElement;

            // The event itself receives only a null transformation; the real one goes on its
            // accessor methods below.
            adder.AddNullTransformation(targetElement);

            // Create a transformation instance for this event instance.
            AspectWeaverTransformationInstance transformationInstance =
                this.aspectWeaver.eventInterception.CreateTransformation(this, targetElement);

            // Apply the transformation instance on the right methods.
            foreach (MethodSemanticDeclaration methodSemanticDeclaration in targetElement.Members)
            {
                // Fire accessors are skipped, so add, remove and any other accessor share the one
                // transformation instance.
                if (methodSemanticDeclaration.Semantic != MethodSemantics.Fire)
                {
                    adder.Add(methodSemanticDeclaration.Method, transformationInstance);
                }
            }
        }
    }

    /// <summary>
    /// Holds the three IEventInterceptionAspect advice method definitions, resolved once in the
    /// constructor and read-only afterwards.
    /// </summary>
    private class AspectMethodReferences
    {
        public readonly MethodDefDeclaration OnAddHandler;
        public readonly MethodDefDeclaration OnRemoveHandler;
        public readonly MethodDefDeclaration OnInvokeHandler;

        public AspectMethodReferences(ModuleDeclaration module)
        {
            // The interface type comes from the module cache; each method is found by name on it
            // and turned into its definition.
            INamedType aspectInterface = (INamedType) module.Cache.GetType(typeof(IEventInterceptionAspect));
            this.OnAddHandler = module.FindMethod(aspectInterface, "OnAddHandler").GetMethodDefinition();
            this.OnRemoveHandler = module.FindMethod(aspectInterface, "OnRemoveHandler").GetMethodDefinition();
            this.OnInvokeHandler = module.FindMethod(aspectInterface, "OnInvokeHandler").GetMethodDefinition();
        }
    }
}
