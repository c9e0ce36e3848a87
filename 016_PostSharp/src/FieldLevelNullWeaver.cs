/*
 * Supplies a field-level weaver whose instances register only a null transformation on the target
 * field. The weaver builds one nested instance per aspect instance. During initialization it turns
 * off the runtime aspect instance and the runtime reflection object.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.CodeModel;

internal class FieldLevelNullWeaver : FieldLevelAspectWeaver
{
    /// <summary>
    /// Single default configuration reused by every weaver of this type through the base
    /// constructor.
    /// </summary>
    private static readonly AspectConfigurationAttribute defaultConfiguration = new AspectConfigurationAttribute();

    public FieldLevelNullWeaver()
      : base(FieldLevelNullWeaver.defaultConfiguration)
    {
    }

    protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
    {
        return new FieldLevelNullWeaver.FieldLevelNullWeaverInstance(this, aspectInstanceInfo);
    }

    protected override void Initialize()
    {
        base.Initialize();
        // Placed after base.Initialize() so these settings are the ones that remain.
        this.RequiresRuntimeInstance = false;
        this.RequiresRuntimeReflectionObject = false;
    }

    private class FieldLevelNullWeaverInstance : FieldLevelAspectWeaverInstance
    {
        public FieldLevelNullWeaverInstance(FieldLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
          : base(aspectWeaver, aspectInstanceInfo)
        {
        }

        public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
        {
            // Registers a null transformation on the field, carrying the aspect's display name and
            // dependencies.
            adder.AddNullTransformation(this.TargetElement, this.AspectWeaver.GetAspectDisplayName(), this.Dependencies);
        }
    }
}
