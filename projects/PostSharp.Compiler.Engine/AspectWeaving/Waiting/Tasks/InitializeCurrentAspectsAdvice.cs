using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Woven instead of each call of <see cref="AspectUtilities.InitializeCurrentAspects"/>: the aspects of the
    /// instance are initialized there, by a call of the type's protected <c>InitializeAspects</c> method (which the
    /// type-initialization manager implements, here at once, for types with instance-scoped aspects). In a type without
    /// such a method nothing is woven and the call stays (it does nothing). The calling method cannot be static (LA0042).
    /// </summary>
    internal sealed class InitializeCurrentAspectsAdvice : IAdvice
    {
        private readonly AspectWeaverTask aspectWeaverTask;

        public InitializeCurrentAspectsAdvice( AspectWeaverTask aspectWeaverTask )
        {
            this.aspectWeaverTask = aspectWeaverTask;
        }

        public int Priority => 0;

        public bool RequiresWeave( WeavingContext context )
        {
            if ( context.Method.IsStatic )
            {
                AspectWeaverMessageSource.Instance.Write( context.Method, SeverityType.Error, "LA0042",
                                                          context.JoinPoint.Instruction?.MethodOperand, context.Method );
                return false;
            }

            return this.GetInitializeAspectsMethod( context ) != null;
        }

        public void Weave( WeavingContext context, InstructionBlock block )
        {
            IMethod initializeAspectsMethod = this.GetInitializeAspectsMethod( context );

            InstructionSequence sequence = context.Method.MethodBody.CreateInstructionSequence();
            block.AddInstructionSequence( sequence, NodePosition.After, null );

            context.InstructionWriter.AttachInstructionSequence( sequence );
            context.InstructionWriter.EmitInstruction( OpCodeNumber.Ldarg_0 );
            context.InstructionWriter.EmitInstructionMethod( initializeAspectsMethod.GetCallOpCode(), initializeAspectsMethod );
            context.InstructionWriter.DetachInstructionSequence();
        }

        private IMethod GetInitializeAspectsMethod( WeavingContext context )
        {
            return this.aspectWeaverTask.AspectInfrastructureTask.TypeInitializationManager
                       .ImplementInitializeAspectsProtectedMethod( context.Method.DeclaringType );
        }
    }
}
