using System;
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.Extensibility.Tasks;

internal class MethodBodyExtractor : AspectTransformBase
{
    public MethodBodyExtractor( AspectInfrastructureTask task )
        : base( task )
    {
    }

    public override bool Transform(
        MetadataDeclaration declaration,
        IDependencyTransformationInstance[] eventTransformations,
        PipelineTransversalState opNumber,
        MethodSemantics directSemantics )
    {
        MethodDefDeclaration target = (MethodDefDeclaration)declaration;

        CanonicalMethodMapping mapping = new CanonicalMethodMapping( this.Task, GenericHelper.GetCanonicalGenericInstance( (IGenericMethodDefinition) target ), target.GetGenericContext( GenericContextOptions.None ) );

        // Create the method that will receive the original method body.
        MethodDefDeclaration wrapper = new MethodDefDeclaration();
        wrapper.Name = target.DeclaringType.Methods.GetUniqueName( DebuggerSpecialNames.GetDeclarationSpecialName( "OriginalMethod", target.Name, DebuggerSpecialDeclarationKind.Other ) + "{0}" );
        wrapper.Attributes = MethodAttributes.Private | MethodAttributes.HideBySig;
        wrapper.OriginalDeclaration = target;


        // Set the wrapper's calling convention.
        if (target.IsStatic)
        {
            wrapper.Attributes |= MethodAttributes.Static;
        }
        else
        {
            wrapper.CallingConvention = CallingConvention.HasThis;
        }

        // Add the wrapped method to the enclosing type.
        target.DeclaringType.Methods.Add( wrapper );

        // Clone generic parameters.
        foreach ( GenericParameterDeclaration genericParameter in target.GenericParameters )
        {
            GenericParameterDeclaration genericParameterClone = genericParameter.Clone( wrapper.Module );
            wrapper.GenericParameters.Add( genericParameterClone );
            genericParameterClone.Constraints.AddRangeClonedTranslated( genericParameter.Constraints, wrapper.Module );
        }


        // Set the wrapper's return parameter
        wrapper.ReturnParameter = ParameterDeclaration.CreateReturnParameter( target.ReturnParameter.ParameterType );

        // Clone outer parameters.
        wrapper.Parameters.AddRangeCloned( target.Parameters );

        MethodBodyDeclaration wrappedMethodBody = target.MethodBody;

        // Initialize a new method body.
        target.MethodBody = null;
        wrapper.MethodBody = wrappedMethodBody;
        target.MethodBody = new MethodBodyDeclaration();
        target.MethodBody.RootInstructionBlock = target.MethodBody.CreateInstructionBlock();

        // Move line number sequence points.
        this.Task.Project.GetService<IIndexMethodUsageService>(true).MoveMethodBody( target, wrapper );


        using ( InstructionWriter writer = new InstructionWriter() )
        {
            // Rewrite the outer method body.
            InstructionBlock entryBlock = target.MethodBody.RootInstructionBlock.AddChildBlock( null, NodePosition.After, null );

            // Write a block with the call to the wrapper.
            InstructionBlock wrapperBlock = target.MethodBody.RootInstructionBlock.AddChildBlock( null, NodePosition.After, null );

            // NOTE: The only way to write IL code is to create an instruction sequence, associate it to a writer,
            //       and write to the writer. Conversely, instruction blocks have no method to write IL code.
            InstructionSequence sequence = wrapperBlock.AddInstructionSequence( null, NodePosition.After, null );
            writer.AttachInstructionSequence( sequence );
            writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

            LocalVariableSymbol returnLocal;

            // Emit the return value.
            if ( !TypeSignatures.IntrinsicTypeSignature.Is( target.ReturnParameter.ParameterType, IntrinsicType.Void ) )
            {
                target.MethodBody.InitLocalVariables = true;
                returnLocal = target.MethodBody.RootInstructionBlock.DefineLocalVariable( target.ReturnParameter.ParameterType, DebuggerSpecialNames.ReturnValueSpecialName );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, returnLocal );
            }
            else
            {
                returnLocal = null;
            }

            writer.EmitInstruction( OpCodeNumber.Ret );
            writer.DetachInstructionSequence();

            // Write the advice instances into the instruction block.
            WriteMemberImplementation(
                target,
                declaration,
                directSemantics, 
                entryBlock,
                DependencyTransformationBase.SelectDependencyTransformationInstances( eventTransformations, new MethodTransformationFactory.GenericMethodContext( this, false, wrapper, wrapper.GetGenericContext( GenericContextOptions.None ), wrapper.DeclaringType ) ),
                mapping, 
                returnLocal,
                sequence,
                target.DeclaringType,
                opNumber,
                null,
                null );
        }

        return true;
    }
}
