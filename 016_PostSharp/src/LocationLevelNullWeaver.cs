/*
 * Offers a location-level weaver that performs no real weaving. It accepts fields, properties,
 * parameters and return values as targets. Each aspect instance gets a nested weaver instance that
 * registers one null transformation. Runtime instance and runtime reflection object requirements
 * are switched off.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.CodeModel;

internal class LocationLevelNullWeaver : LocationLevelAspectWeaver
{
    /// <summary>
    /// Default-built configuration shared across all weavers of this type.
    /// </summary>
    private static readonly AspectConfigurationAttribute defaultConfiguration = new AspectConfigurationAttribute();

    /// <summary>
    /// The second argument limits valid targets to the four listed kinds, combined as a flags
    /// value; any other multicast target kind is left out.
    /// </summary>
    public LocationLevelNullWeaver()
      : base(LocationLevelNullWeaver.defaultConfiguration, MulticastTargets.Field | MulticastTargets.Property | MulticastTargets.Parameter | MulticastTargets.ReturnValue)
    {
    }

    protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
    {
        return new LocationLevelNullWeaver.LocationLevelNullWeaverInstance(this, aspectInstanceInfo);
    }

    protected override void Initialize()
    {
        base.Initialize();
        this.RequiresRuntimeInstance = false;
        // Set after base.Initialize() so these values override whatever the base assigned.
        this.RequiresRuntimeReflectionObject = false;
    }

    private class LocationLevelNullWeaverInstance : LocationLevelAspectWeaverInstance
    {
        public LocationLevelNullWeaverInstance(LocationLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
          : base(aspectWeaver, aspectInstanceInfo)
        {
        }

        public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
        {
            // Registers a null transformation on the location, labelled with the aspect display
            // name and carrying its dependencies.
            adder.AddNullTransformation(this.TargetElement, this.AspectWeaver.GetAspectDisplayName(), this.Dependencies);
        }
    }
}
