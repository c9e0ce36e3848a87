/*
 * Weaver for method-level aspects that contribute no code change: each aspect instance on a
 * method, instance constructor or static constructor adds only a null transformation. That
 * transformation still carries the aspect's display name and its Dependencies, so they are
 * registered against the target element.
 */
using PostSharp.Extensibility;
using PostSharp.Aspects.Configuration;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;

internal class NullMethodLevelAspectWeaver : MethodLevelAspectWeaver
{
    /// <summary>
    /// One default configuration object is shared by every instance of this weaver.
    /// </summary>
    private static readonly AspectConfigurationAttribute defaultConfiguration = new AspectConfigurationAttribute();

    public NullMethodLevelAspectWeaver()
        : base( defaultConfiguration,
                MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor )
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
        return new NullMethodLevelWeaverInstance( this, aspectInstanceInfo );
    }



    private class NullMethodLevelWeaverInstance : MethodLevelAspectWeaverInstance
    {
        public NullMethodLevelWeaverInstance( MethodLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo )
            : base( aspectWeaver, aspectInstanceInfo )
        {
        }

        public override void ProvideAspectTransformations( AspectWeaverTransformationAdder adder )
        {
            // Only a null transformation is defined on the method.
            adder.AddNullTransformation( this.TargetElement, this.AspectWeaver.GetAspectDisplayName(), Dependencies );
        }
    }
}
