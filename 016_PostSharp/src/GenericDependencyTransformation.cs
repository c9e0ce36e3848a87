/*
 * Implements a dependency by applying every transformation instance directly to the declaration
 * itself, with the given method semantic.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

internal class GenericDependencyTransformation : DependencyTransformationBase
{
    #region IDependencyTransformation Members

    public GenericDependencyTransformation(AspectInfrastructureTask task)
        : base(task)
    {
    }

    /// <inheritdoc />
    public override bool TransformDependency( MetadataDeclaration declaration, IDependencyTransformationInstance[] transformationInstances, 
        PipelineTransversalState transversalState, MethodSemantics semantic )
    {
        // The declaration is passed both as the target and as the source of the implementation,
        // and the method always returns true.
        this.ImplementDeclaration(declaration, declaration, transformationInstances, transversalState, semantic);
        return true;
    }

    #endregion
}
