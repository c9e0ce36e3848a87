/*
 * Weaver for type-level aspects that contribute no code change: each aspect instance on any kind
 * of type adds only a null transformation. That transformation carries the aspect's display name
 * and Dependencies, so they are still registered against the target type, mirroring the
 * method-level null weaver.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects.Configuration;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.AspectWeaver.Transformations;

internal class NullTypeLevelAspectWeaver : TypeLevelAspectWeaver
{
    /// <summary>
    /// One default configuration object is shared by every instance of this weaver.
    /// </summary>
    private static readonly AspectConfigurationAttribute defaultConfiguration = new AspectConfigurationAttribute();

    public NullTypeLevelAspectWeaver()
        : base( defaultConfiguration, MulticastTargets.AnyType )
    {
    }

    protected override void Initialize()
    {
        base.Initialize();

        // Assigned after base.Initialize returns, so these values are the ones left in place.
        this.RequiresRuntimeInstance = false;
        this.RequiresRuntimeReflectionObject = false;
    }


    protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
    {
        return new NullTypeLevelWeaverInstance( this, aspectInstanceInfo );
    }



    private class NullTypeLevelWeaverInstance : TypeLevelAspectWeaverInstance
    {
        public NullTypeLevelWeaverInstance( TypeLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo )
            : base(aspectWeaver, aspectInstanceInfo)
        {
        }

        public override void ProvideAspectTransformations( AspectWeaverTransformationAdder adder )
        {
            // The NullTypeLevelWeaverInstance only defines a null transformation on the type.
            adder.AddNullTransformation( this.TargetElement, this.AspectWeaver.GetAspectDisplayName(), Dependencies );
        }
    }
}
