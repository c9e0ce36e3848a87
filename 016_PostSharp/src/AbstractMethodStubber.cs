/*
 * Turns an abstract, P/Invoke or unmanaged-export method into a concrete stub whose body the
 * aspect transformations can then fill in. TransformDependency hides the method from the weaver
 * and marks it compiler-generated. It then turns abstract into virtual or strips the interop
 * flags, and builds a root block holding an empty implementation block followed by a block that
 * loads the return value and returns. It passes that block, the return local and the sequence to
 * ImplementMethod. If converting an abstract method leaves the type with no abstract methods, the
 * type becomes concrete and its protected constructors become public.
 */
using System;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Utilities;

internal class AbstractMethodStubber : AspectTransformBase
{


    public AbstractMethodStubber( AspectInfrastructureTask task) : base(task)
    {
     
    }


    public override bool TransformDependency( MetadataDeclaration declaration,
                                              IDependencyTransformationInstance[] transformationInstances,
                                              PipelineTransversalState transversalState,
                                              MethodSemantics semantic )
    {
       
        // The cast requires the declaration to be a method definition; any other declaration
        // throws InvalidCastException here.
        MethodDefDeclaration methodDefDeclaration = (MethodDefDeclaration) declaration;

        // Create the method mapping
        CanonicalMethodMapping methodMapping = new CanonicalMethodMapping(
            this.GetAspectInfrastructureTask(),
            GenericHelper.GetCanonicalGenericInstance(methodDefDeclaration), methodDefDeclaration.GetGenericContext(GenericContextOptions.None) );

       
       
        using (InstructionWriter writer = new InstructionWriter())
        {
            // Set only when the abstract flag is removed, so only that case later checks whether
            // the declaring type can stop being abstract.
            bool ensureVirtual = false;
            // Ensure the abstract methods won't be optimized away.
            Weaver.IgnoreMethod(methodDefDeclaration);

            // Ensure the C# compiler will ignore this methods.
            CompilerGeneratedAttributeHelper.AddCompilerGeneratedAttribute(methodDefDeclaration);
            CompilerGeneratedAttributeHelper.AddDebuggerNonUserCodeAttribute(methodDefDeclaration);

            if ((methodDefDeclaration.Attributes & MethodAttributes.Abstract) != 0)
            {
                // Remove the 'abstract' attribute and add the 'virtual' attribute.
                methodDefDeclaration.Attributes &= ~MethodAttributes.Abstract;
                methodDefDeclaration.Attributes |= MethodAttributes.Virtual;
                ensureVirtual = true;
            }
            else
            {
                // Reached only for non-abstract methods, such as P/Invoke or unmanaged-export
                // ones, whose flags would conflict with the IL body created below.
                if ( ( methodDefDeclaration.Attributes & (MethodAttributes.UnmanagedExport | MethodAttributes.PinvokeImpl) ) != 0 )
                {
                    // If the method is UnmanagedExport or PInvoke, we have to remove that flag from now on.
                    methodDefDeclaration.Attributes &= ~(MethodAttributes.UnmanagedExport | MethodAttributes.PinvokeImpl);
                }
            }

            // Create the method body.
            MethodBodyDeclaration implementationMethodBody = new MethodBodyDeclaration();
            // Any existing body is replaced, so the method's code comes only from this stub and
            // ImplementMethod.
            methodDefDeclaration.MethodBody = implementationMethodBody;

            InstructionBlock rootBlock = implementationMethodBody.CreateInstructionBlock();
            implementationMethodBody.RootInstructionBlock = rootBlock;

            // The implementation block is added before the return block, so the generated
            // implementation runs first and then falls through into the load-and-return code.
            InstructionBlock blockImplementation = rootBlock.AddChildBlock( null, NodePosition.After, null );
            InstructionBlock blockSwitch = rootBlock.AddChildBlock( null, NodePosition.After, null );
            InstructionSequence currentBlockSequence = blockSwitch.AddInstructionSequence( null, NodePosition.After, null );

            writer.AttachInstructionSequence( currentBlockSequence );
            // A hidden sequence point keeps the debugger from stepping onto this generated return
            // code.
            writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );


            LocalVariableSymbol returnValueLocalSymbol;
            if (!IntrinsicTypeSignature.Is(
                methodDefDeclaration.ReturnParameter.ParameterType,
                IntrinsicType.Void))
            {
                // We have a return value... The C# compiler doesn't really like it if we leave the stack
                // empty in a method with an non-void return value.
                // (although the IL specification doesn't explicitly forbid it)

                methodDefDeclaration.MethodBody.InitLocalVariables = true;
                returnValueLocalSymbol =
                    rootBlock.DefineLocalVariable(methodDefDeclaration.ReturnParameter.ParameterType,
                                                  DebuggerSpecialNames.ReturnValueSpecialName);
                
                // InitLocalVariables zeroes the local, so if the implementation never stores into
                // it the stub returns the type's default, for example 0 or null.
                writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, returnValueLocalSymbol);
            }
            else
            {
                returnValueLocalSymbol = null;
            }

            // For a void method this block is just a single ret.
            writer.EmitInstruction(OpCodeNumber.Ret);
            // The sequence is detached before ImplementMethod receives it, so ImplementMethod can
            // use it without a writer still attached.
            writer.DetachInstructionSequence();

            // Implement the method.
            ImplementMethod( 
                methodDefDeclaration,
                declaration,
                semantic,
                (InstructionBlock) blockImplementation,
                transformationInstances,
                methodMapping,
                returnValueLocalSymbol,
                currentBlockSequence,
                methodDefDeclaration.DeclaringType, 
                transversalState, null, null  );

            // Make the class non-abstract when no abstract method is left.
            if (ensureVirtual)
            {
                // By this point the current method has already lost its abstract flag, so only
                // other abstract methods on the type keep it abstract.
                bool anyAbstractMethod = false;
                foreach (MethodDefDeclaration method in
                    methodDefDeclaration.DeclaringType.Methods)
                {
                    if ((method.Attributes & MethodAttributes.Abstract) != 0)
                    {
                        anyAbstractMethod = true;
                        break;
                    }
                }

                if( !anyAbstractMethod )
                {
                    // Make the class non-abstract.
                    methodDefDeclaration.DeclaringType.Attributes &= ~TypeAttributes.Abstract;

                    // Also make the protected constructors public.
                    foreach( MethodDefDeclaration method in methodDefDeclaration.DeclaringType.Methods )
                    {
                        // Only constructors whose access is exactly Family (protected) are
                        // widened; private, internal and protected-internal constructors keep
                        // their access.
                        if( method.Name == ".ctor" && (method.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Family )
                        {
                            method.Attributes = ( method.Attributes & ~MethodAttributes.MemberAccessMask ) | MethodAttributes.Public;
                        }
                    }
                }
            }
        }

        // Every path that gets here returns true.
        return true;
    }
}
