/*
 * Plugs a do-nothing weaver into the assembly-level aspect machinery. The weaver creates one
 * private instance per aspect instance, and each instance only registers a null transformation on
 * its target. Neither a runtime aspect instance nor a runtime reflection object is requested.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.CodeModel;

internal class AssemblyLevelNullWeaver : AssemblyLevelAspectWeaver
{
    /// <summary>
    /// One default-built configuration, shared by every weaver of this type and passed to the base
    /// constructor.
    /// </summary>
    private static readonly AspectConfigurationAttribute defaultConfiguration = new AspectConfigurationAttribute();

    public AssemblyLevelNullWeaver()
      : base(AssemblyLevelNullWeaver.defaultConfiguration)
    {
    }

    protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
    {
        return new AssemblyLevelNullWeaver.AssemblyLevelNullWeaverInstance(this, aspectInstanceInfo);
    }

    protected override void Initialize()
    {
        base.Initialize();
        // Set after base.Initialize() so these values stay in place whatever the base chose.
        this.RequiresRuntimeInstance = false;
        this.RequiresRuntimeReflectionObject = false;
    }

    private class AssemblyLevelNullWeaverInstance : AssemblyLevelAspectWeaverInstance
    {
        public AssemblyLevelNullWeaverInstance(AssemblyLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
          : base(aspectWeaver, aspectInstanceInfo)
        {
        }

        public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
        {
            // Registers the null transformation on the target element, labelled with the aspect's
            // display name and carrying its dependencies.
            adder.AddNullTransformation(this.TargetElement, this.AspectWeaver.GetAspectDisplayName(), this.Dependencies);
        }
    }
}
