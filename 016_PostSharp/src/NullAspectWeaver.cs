/*
 * Weaves aspects that change no code: it may target any element, turns off the runtime aspect
 * instance and reflection object, and each instance only adds a null transformation on its target
 * carrying the aspect's display name and its dependencies.
 */
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Sdk.Collections;

class NullAspectWeaver : AspectWeaver
{
    private static readonly AspectConfigurationAttribute defaultConfiguration = new AspectConfigurationAttribute();

    public NullAspectWeaver()
        : base(defaultConfiguration, ReflectionObjectBuilder.Dynamic, MulticastTargets.All)
    {
    }

    protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
    {
        return new  NullAspectWeaverInstance(this, aspectInstanceInfo);
    }

    protected override void Initialize()
    {
        base.Initialize();

        // Set after base.Initialize, so these are the values in effect once initialization ends.
        this.RequiresRuntimeInstance = false;
        this.RequiresRuntimeReflectionObject = false;
    }

    private class NullAspectWeaverInstance : AspectWeaverInstance
    {
        public NullAspectWeaverInstance(AspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo) 
            : base(aspectWeaver, aspectInstanceInfo)
        {
        }

        public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
        {
            adder.AddNullTransformation(TargetElement, AspectWeaver.GetAspectDisplayName(), this.Dependencies);
        }
    }
}
