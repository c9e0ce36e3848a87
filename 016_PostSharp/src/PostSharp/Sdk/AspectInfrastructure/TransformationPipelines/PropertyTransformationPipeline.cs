/*
 * Runs the transformations for a property: first the modification pipeline on the property
 * declaration itself, with no method semantics, then the transformations of each accessor method,
 * with that accessor's own semantic.
 */
namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines
{
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.Collections;

    internal class PropertyTransformationPipeline : TransformationPipeline
    {
        public PropertyTransformationPipeline( AspectInfrastructureTask task )
            : base( task )
        { }

        public override bool ExecutePipeline( MetadataDeclaration targetElement,
            IDependencyTransformationInstance[] transformations, PipelineTransversalState state,
            MethodSemantics semantic )
        {
            PropertyDeclaration property = (PropertyDeclaration)targetElement;

            ExecuteModificationPipeline( targetElement, targetElement, transformations, state,
                MethodSemantics.None );

            foreach ( MethodSemanticDeclaration semanticDeclaration in property.Members )
            {
                // Stops at the first accessor whose transformations fail and returns false. Later
                // accessors are not processed, and the failing accessor keeps its entry in
                // TransformationInstances.
                if ( !this.Task.ExecuteTransformations( (IMetadataDeclaration)semanticDeclaration.Method, state, semanticDeclaration.Semantic ) )
                    return false;

                Task.TransformationInstances.Remove( semanticDeclaration.Method );
            }

            return true;
        }
    }
}
