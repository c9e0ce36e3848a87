/*
 * Weaves advice that copies custom attributes onto type definitions. The weaver rejects advice
 * aimed at anything but a type definition and collects the rest into one group. The group's
 * Initialize gathers every advice's annotation value into a single transformer, which
 * ProvideTransformations then hands to the adder for each weaver instance. If Initialize found no
 * advice, the transformer stays null and nothing is added.
 */
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;

internal class CopyCustomAttributesAdviceWeaver : AdviceWeaver
{
    protected override void Initialize()
    {
        base.Initialize();

        this.RequiresRuntimeInstance = false;
        this.RequiresRuntimeReflectionObject = false;

        // The feature name is recorded only when usage tracking is on, and AddIfAbsent keeps it
        // from being added twice.
        if ( !this.AspectWeaver.IsUsageTrackingDisabled() )
        {
            PostSharp.Sdk.User.Metrics.UsedFeatures.Set.AddIfAbsent( "CopyCustomAttributesAdvice" );
        }
    }

    protected override AdviceGroup CreateAdviceGroup()
    {
        return new CopyCustomAttributesAdviceGroup( this );
    }

    public override bool ValidateAdvice( AdviceInfo advice )
    {
        // Copy custom attributes are only valid on types.
        if ( advice.Annotation.TargetElement.GetTokenType() != TokenType.TypeDef )
            return false;

        // Advice on a type must still pass the base weaver's checks.
        return base.ValidateAdvice( advice );
    }

    private class CopyCustomAttributesAdviceGroup : AdviceGroup
    {
        private CopyAttributesTransformer helper;

        public CopyCustomAttributesAdviceGroup( AdviceWeaver parent )
            : base( parent )
        {
        }

        protected override void Initialize()
        {
            if ( this.Advices.Count > 0 )
            {
                IAnnotationValue[] annotationValues = new IAnnotationValue[this.Advices.Count];
                for ( int i = 0; i < annotationValues.Length; i++ )
                {
                    annotationValues[i] = this.Advices[i].Annotation.Value;
                }

                // The annotation values for the whole group share one transformer, whose target is
                // taken from the first advice only.
                this.helper = new CopyAttributesTransformer( this.AdviceWeaver.AspectWeaver, annotationValues,
                                                             this.Advices[0].Annotation.TargetElement );
            }
        }

        public override void ProvideTransformations( AspectWeaverInstance instance,
                                                     AspectWeaverTransformationAdder adder )
        {
            if ( this.helper != null )
            {
                // The instance's target element is cast to a metadata declaration.
                adder.Add( (IMetadataDeclaration)instance.TargetElement, this.helper.CreateCustomAttributeTransformation(instance, this.WeavingSymbolAttributes) );
            }
        }
    }
}
