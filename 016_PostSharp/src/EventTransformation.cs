/*
 * Weaves an event: the event declaration comes first, then each accessor except the fire method,
 * and last any fire method attached through AssociateFireMethod. Each accessor that is handled
 * here is taken out of the pending transformation instances.
 */
using System.Collections.Generic;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

internal class EventTransformation : DependencyTransformationBase
{
    /// <summary>
    /// Tag key under which the fire method is stored on the event declaration.
    /// </summary>
    private static readonly TagId EventFiringMethod = TagId.Register("BA37DAC7-FB71-4147-B232-1E1AEE941A2D");

    #region IDependencyTransformation Members

    public EventTransformation(AspectInfrastructureTask task)
        : base(task)
    {
    }

    public override bool TransformDependency(PostSharp.Sdk.CodeModel.MetadataDeclaration declaration, PostSharp.Sdk.AspectInfrastructure.IDependencyTransformationInstance[] transformationInstances, PostSharp.Sdk.AspectInfrastructure.PipelineTransversalState transversalState, PostSharp.Sdk.CodeModel.MethodSemantics unused)
    {
        EventDeclaration eventDeclaration = (EventDeclaration)declaration;

        // The event itself is implemented before its accessors, with no method semantic.
        this.ImplementDeclaration(declaration, declaration, transformationInstances, transversalState, MethodSemantics.None);


        foreach ( MethodSemanticDeclaration methodSemantic in eventDeclaration.Members )
        {
            // Fire members are skipped here; only the method stored under the tag is woven as the
            // fire method.
            if (methodSemantic.Semantic != MethodSemantics.Fire)
            {
                this.GetAspectInfrastructureTask().TransformDeclaration(methodSemantic.Method, transversalState, methodSemantic.Semantic);
                // Removing the instances keeps the accessor from being transformed a second time
                // on its own.
                this.GetAspectInfrastructureTask().TransformationInstances.Remove(methodSemantic.Method);
            }
        }

        MethodDefDeclaration eventFiringMethod = (MethodDefDeclaration)eventDeclaration.GetTag(EventFiringMethod);

        // Events without an associated fire method skip this step.
        if (eventFiringMethod != null)
        {
            this.GetAspectInfrastructureTask().TransformDeclaration(eventFiringMethod, transversalState, MethodSemantics.Fire, true);
            this.GetAspectInfrastructureTask().TransformationInstances.Remove(eventFiringMethod);
        }

        return true;
    }

    /// <summary>
    /// Associates a fire method with an event declaration.
    /// </summary>
    internal static void AssociateFireMethod( 
        EventDeclaration eventDeclaration, MethodDefDeclaration fireMethod )
    {
       
        // Overwrites any fire method that was stored earlier for the same event.
        eventDeclaration.SetTag(EventFiringMethod, fireMethod);
    }

    #endregion
}
