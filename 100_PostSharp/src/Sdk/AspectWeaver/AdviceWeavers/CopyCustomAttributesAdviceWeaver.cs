/*
 * Weaves advices that copy custom attributes onto type definitions. Each advice group gathers the
 * annotation values of all its advices into one CopyCustomAttributesTransformation during
 * initialization, then gives each aspect weaver instance its own instance of that transformation.
 */
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using static PostSharp.Sdk.User.Metrics;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers;

internal class CopyCustomAttributesAdviceWeaver : AdviceWeaver
{
    protected override void Initialize()
    {
        base.Initialize();
        this.RequiresRuntimeInstance = false;
        this.RequiresRuntimeReflectionObject = false;

        if (!this.AspectWeaver.ImplementationMetricsDisabled)
        {
            CompilerUsage.UsedFeatures.Set.AddIfAbsent("CopyCustomAttributesAdvice");
        }
    }

    protected override AdviceGroup CreateAdviceGroup()
        => new Group(this);

    public override bool ValidateAdvice(AdviceInfo adviceInfo)
    {
        // Advices whose target is not a type definition are rejected before the base validation
        // runs.
        if (adviceInfo.Annotation.TargetElement.GetTokenType() != TokenType.TypeDef)
        {
            return false;
        }

        return base.ValidateAdvice(adviceInfo);
    }

    private class Group : AdviceGroup
    {
        private CopyCustomAttributesTransformation transformation;

        public Group(AdviceWeaver parent) : base(parent)
        {
        }

        protected override void Initialize()
        {
            // With no advices the transformation stays null, so ProvideTransformations adds
            // nothing.
            if (this.Advices.Count > 0)
            {
                var values = new IAnnotationValue[this.Advices.Count];
                for (var i = 0; i < values.Length; i++)
                {
                    values[i] = this.Advices[i].Annotation.Value;
                }

                // Only the first advice's target element is passed, even when several values are
                // combined.
                this.transformation = new CopyCustomAttributesTransformation(this.AdviceWeaver.AspectWeaver, values, this.Advices[0].Annotation.TargetElement);
            }
        }

        public override void ProvideTransformations(AspectWeaverInstance aspectWeaverInstance, AspectWeaverTransformationAdder adder)
        {
            if (this.transformation != null)
            {
                // A new instance is created for each weaver instance, bound to its target element.
                adder.Add(aspectWeaverInstance.TargetElement, this.transformation.CreateInstance(aspectWeaverInstance, this.WeavingSymbolAttributes));
            }
        }
    }
}
