/*
 * Default pipeline: it passes the target element, as both original and current target, along with
 * the given transformations, state and semantic, straight to the modification pipeline, and it
 * always reports success.
 */
namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines
{
    using PostSharp.Sdk.AspectInfrastructure;
    using PostSharp.Sdk.CodeModel;

    internal class GenericTransformationPipeline : TransformationPipeline
    {
        public GenericTransformationPipeline( AspectInfrastructureTask task )
            : base( task )
        {
        }

        public override bool ExecutePipeline( MetadataDeclaration targetElement,
                                              IDependencyTransformationInstance[] transformations,
                                              PipelineTransversalState state,
                                              MethodSemantics semantic )
        {
            this.ExecuteModificationPipeline( targetElement, targetElement, transformations, state, semantic );

            return true;
        }
    }
}
