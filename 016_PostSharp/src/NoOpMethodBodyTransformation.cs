/*
 * A method-body transformation that changes nothing: CreateInstance wraps it for an aspect weaver
 * instance, the resulting instance's Implement returns without touching the context, and
 * GetOptions always requests MethodBodyTransformationOptions.None for any target and semantic.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;

internal class NoOpMethodBodyTransformation : MethodBodyTransformation
{
    public NoOpMethodBodyTransformation(AspectWeaver parentAspectWeaver)
        : base(parentAspectWeaver)
    {
    }

    public AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance)
    {
        return new NoOpTransformationInstance(this, aspectWeaverInstance);
    }


    private class NoOpTransformationInstance : MethodBodyTransformationInstance
    {
        public NoOpTransformationInstance(MethodBodyTransformation parent,
                                          AspectWeaverInstance aspectWeaverInstance)
            : base(
                parent, aspectWeaverInstance)
        {
        }

        public override void Implement(MethodBodyTransformationContext context)
        {
        }

        public override MethodBodyTransformationOptions GetOptions(MetadataDeclaration target,
                                                                   MethodSemantics semantic)
        {
            return MethodBodyTransformationOptions.None;
        }
    }
}
