/*
 * Defines a method-body transformation that leaves method bodies unchanged and acts only through
 * the option it reports. GetOptions always returns RequireStateMachineFixup, and Implement emits
 * nothing. The constructor registers a Commute dependency under TrueDependencyCondition.
 */
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Advices;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.WeavingSymbols;

internal sealed class StateMachineTransformation : MethodBodyTransformation
{

    public StateMachineTransformation( AspectWeaver aspectWeaver )
        : base( aspectWeaver )
    {
        this.Dependencies.Add( new AspectDependency( AspectDependencyAction.Commute, new TrueDependencyCondition() ) );
    }


    public override string GetDisplayName( MethodSemantics semantics )
    {
        return "Adds support for state machine transformation.";
    }

    /// <summary>
    /// Each call creates a new instance bound to the weaving process passed in.
    /// </summary>
    public AspectWeaverTransformationInstance CreateTransformationInstance( AspectWeaverInstance aspectWeaverInstance )
    {
        return new StateMachineTransformationInstance( this, aspectWeaverInstance );
    }

    private sealed class StateMachineTransformationInstance : MethodBodyTransformationInstance
    {
       

        public StateMachineTransformationInstance( StateMachineTransformation parent, AspectWeaverInstance aspectWeaverInstance )
            : base( parent, aspectWeaverInstance )
        {
           
        }

        public override MethodBodyTransformationOptions GetOptions( MetadataDeclaration originalTargetElement,
                                                                    MethodSemantics semantic )
        {
            // The same option is returned whatever the target element or semantic.
            return MethodBodyTransformationOptions.RequireStateMachineFixup;
        }

        /// <summary>
        /// Leaves the method body unchanged; the transformation has its effect only through the
        /// option GetOptions returns.
        /// </summary>
        public override void Implement( MethodBodyTransformationContext context )
        {
        }
    }
}
