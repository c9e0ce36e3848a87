/*
 * Builds parameterless instance constructors on a type definition in the code model.
 * CreateDefaultConstructor resolves the parameterless constructor of object in the target type's
 * module and passes it to CreateDecoratingConstructor. That method adds a .ctor method to the type
 * and gives it a body that only calls the given base constructor on the new instance and then
 * returns.
 */
using System;
using System.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Helpers
{
    internal static class ConstructorBuilder
    {
        public static MethodDefDeclaration CreateDefaultConstructor( TypeDefDeclaration type, MethodAttributes visibility = MethodAttributes.Public )
        {
            return CreateDecoratingConstructor( type,
                                               type.Module.FindMethod(
                                                    typeof( object ).GetConstructor( Type.EmptyTypes ),
                                                    BindingOptions.Default ), visibility );
        }


        public static MethodDefDeclaration CreateDecoratingConstructor( TypeDefDeclaration type,
                                                                       IMethod baseConstructor, MethodAttributes visibility )
        {
            MethodDefDeclaration constructor = new MethodDefDeclaration();
            // The CLI requires both SpecialName and RTSpecialName on a method named .ctor; the
            // visibility value is OR-ed in, so any extra attribute bits passed as visibility also
            // land on the method.
            constructor.Attributes = visibility | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;
            // HasThis is needed because an instance constructor receives the new object as
            // argument 0.
            constructor.CallingConvention = CallingConvention.HasThis;
            constructor.Name = ".ctor";
            type.Methods.Add( constructor );

            constructor.ReturnParameter =
                ParameterDeclaration.CreateReturnParameter( type.Module.Cache.GetIntrinsic( IntrinsicType.Void ) );


            constructor.MethodBody.RootInstructionBlock = constructor.MethodBody.CreateInstructionBlock();
            InstructionSequence sequence = constructor.MethodBody.RootInstructionBlock.AddInstructionSequence(null,
                                                                                                              NodePosition
                                                                                                                  .
                                                                                                                  Before );

            // The writer must be attached to the sequence before emitting and detached before the
            // using block disposes it.
            using ( InstructionWriter writer = InstructionWriter.GetInstance() )
            {
                writer.AttachInstructionSequence(sequence);

                // The new constructor has no parameters and pushes only argument 0 before the
                // call, so baseConstructor must be an instance constructor without parameters for
                // the emitted body to be valid.
                writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                writer.EmitInstructionMethod(OpCodeNumber.Call, baseConstructor);
                writer.EmitInstruction(OpCodeNumber.Ret);

                writer.DetachInstructionSequence();
            }

            return constructor;
        }
    }
}
