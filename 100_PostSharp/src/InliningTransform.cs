/*
 * Rewrites a copied method body for inlining. Reads, writes and address-taking of the callee's
 * arguments and of this are sent to local variables of the target body, and generic types, methods
 * and fields are remapped through a supplied generic map.
 */
using System;
using PostSharp.Sdk.CodeModel;

    internal abstract partial class InliningTransform : MethodTransformBase
    {
        protected partial class ArgumentRewriter : BodyCopyTransform
        {
            /// <summary>
            /// ParameterVariables and TakeAddressFlags are indexed by the old parameter ordinal, so
            /// each needs an entry for every callee parameter. A true flag marks a ByRef parameter
            /// whose local holds the referenced value.
            /// </summary>
            public ArgumentRewriter(InstructionBlock sourceInstructionBlock, MethodBodyDeclaration targetMethodBody, LocalVariableSymbol instanceVariable, LocalVariableSymbol[] parameterVariables, bool[] takeAddressOfParameterVariable, GenericMap genericMap) : base(sourceInstructionBlock.MethodBody, targetMethodBody)
            {
                SourceBlock = sourceInstructionBlock;
                InstanceVariable = instanceVariable;
                GenericMap2 = genericMap;
                TakeAddressFlags = takeAddressOfParameterVariable;
                ParameterVariables = parameterVariables;
            }

            public InstructionBlock GetSourceBlock()
            {
                return MapInstructionBlock(SourceBlock);
            }

            protected override void EmitLoadArgumentAddress(int oldParameterOrdinal, InstructionWriter writer)
            {
                if (TakeAddressFlags[oldParameterOrdinal])
                {
                    throw new InvalidOperationException("Cannot get the address of a ByRef parameter.");
                }
                writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, ParameterVariables[oldParameterOrdinal]);
            }

            protected override void EmitStoreArgument(int oldParameterOrdinal, InstructionWriter writer)
            {
                if (TakeAddressFlags[oldParameterOrdinal])
                {
                    throw new InvalidOperationException("Cannot set the value of a ByRef parameter.");
                }
                writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, ParameterVariables[oldParameterOrdinal]);
            }

            protected override void EmitLoadInstance(InstructionWriter writer)
            {
                writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, InstanceVariable);
            }

            protected override void EmitLoadArgument(int oldParameterOrdinal, InstructionWriter writer)
            {
                // A ByRef argument was a pointer in the callee, so loading it becomes ldloca of
                // its local. For example, ldarg.1 with flag 1 set becomes ldloca of
                // ParameterVariables[1].
                if (TakeAddressFlags[oldParameterOrdinal])
                {
                    writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, ParameterVariables[oldParameterOrdinal]);
                    return;
                }
                writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, ParameterVariables[oldParameterOrdinal]);
            }

            protected override ITypeSignature MapType(ITypeSignature typeSignature)
            {
                return typeSignature.MapGenericArguments(GenericMap2);
            }

            protected override IMethod MapMethod(IMethod method)
            {
                if (!method.IsGenericInstance && !method.DeclaringType.IsGenericInstance)
                {
                    return method;
                }
                // Composes the method's own generic context with GenericMap2, then translates the
                // definition into the method's module and instantiates it with the composed map.
                GenericMap mapping = method.GetGenericContext(GenericContextOptions.None).Apply(GenericMap2);
                return ((IGenericMethodDefinition)method.GetMethodDefinition().Translate(method.Module)).GetGenericInstance(mapping);
            }

            protected override IField MapField(IField field)
            {
                // Unlike MapMethod, a field is always re-instantiated, even when neither it nor
                // its type is generic.
                GenericMap mapping = field.GetGenericContext(GenericContextOptions.None).Apply(GenericMap2);
                return field.GetFieldDefinition().Translate(field.Module).GetGenericInstance(mapping);
            }
        }
    }
