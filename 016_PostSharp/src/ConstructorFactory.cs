using System;
using PostSharp.Sdk.CodeModel;
using System.Reflection;

internal static class ConstructorFactory
{
    /// <summary>
    /// Encapsulates the creation new constructors.
    /// </summary>
    /// <param name="declaringClass">The class that will declare the new constructor.</param>
    /// <param name="attributes">The constructor attributes.</param>
    /// <returns>The new constructor.</returns>
    public static MethodDefDeclaration CreateDefaultConstructor(TypeDefDeclaration declaringClass, MethodAttributes attributes = MethodAttributes.Public)
    {
        // create the constructor
        MethodDefDeclaration constructor = new MethodDefDeclaration();
        constructor.Attributes = attributes | MethodAttributes.RTSpecialName | MethodAttributes.SpecialName;
        constructor.CallingConvention = CallingConvention.HasThis;
        constructor.Name = ".ctor";

        // add the constructor to the class
        declaringClass.Methods.Add( constructor );

        // create a body and an instruction sequence
        constructor.MethodBody.RootInstructionBlock = constructor.MethodBody.CreateInstructionBlock();
        InstructionSequence sequence = constructor.MethodBody.RootInstructionBlock.AddInstructionSequence();

        // write the constructor body
        InstructionWriter writer = new InstructionWriter();

        writer.AttachInstructionSequence( sequence );
        writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
        writer.EmitInstructionMethod( OpCodeNumber.Call,
                                      declaringClass.Module.FindMethod( typeof (object).GetConstructor( Type.EmptyTypes ),
                                                                        BindingOptions.Default ) );
        writer.EmitInstruction( OpCodeNumber.Ret );
        writer.DetachInstructionSequence();

        // return the new constructor
        return constructor;
    }
}
