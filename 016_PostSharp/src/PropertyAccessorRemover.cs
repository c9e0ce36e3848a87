/*
 * Handles a property by first overriding its pipeline state with no method semantics. It then runs
 * each accessor method through the task's declaration transformation with that accessor's
 * semantic, and removes the accessor from the task's transformation instances.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;

internal class PropertyAccessorRemover : DependencyTransformationBase
{
    public PropertyAccessorRemover( AspectInfrastructureTask task )
        : base( task )
    {
    }

    public override bool Transform(
        MetadataDeclaration declaration,
        IDependencyTransformationInstance[] eventTransformations,
        PipelineTransversalState opNumber,
        MethodSemantics directSemantics )
    {
        PropertyDeclaration property = (PropertyDeclaration) declaration;

        this.OverrideTransformedPipelineState( declaration, declaration, eventTransformations, opNumber, MethodSemantics.None );

        foreach ( MethodSemanticDeclaration semantic in property.Members )
        {
            // Returns false at the first accessor that fails; accessors handled earlier stay
            // removed, and later ones are not processed.
            if ( !this.Task.TransformDeclaration( (IMetadataDeclaration) semantic.Method, opNumber, semantic.Semantic ) )
                return false;

            this.Task.TransformationInstances.Remove( semantic.Method );
        }

        return true;
    }
}
