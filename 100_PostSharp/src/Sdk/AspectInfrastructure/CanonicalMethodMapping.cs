/*
 * Maps the instance and the parameters seen by method-body code onto the IL arguments of a method,
 * and emits the instructions that load and store them. The constructor records whether argument 0
 * is the instance: shift is 1 for instance methods and 0 for static ones. For value types, it
 * exposes the instance as a managed pointer while keeping the type itself in valueType. Create
 * builds a mapping for a method definition from its canonical generic instance and generic
 * context. The nested Writer reads these parent fields, so each parameter index it receives is
 * offset by shift before ldarg or ldarga is emitted.
 */
using System;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using AuxGenericHelper = PostSharp.Sdk.CodeModel.GenericHelper;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// An instance of the <see cref="MethodMapping"/> class represents the mapping between the
    /// arguments of a method call and the arguments of the original method.
    /// </summary>
    public class CanonicalMethodMapping : MethodMapping
    {
        private readonly int shift;
        private readonly MethodDefDeclaration prototypeMethodDef;
        private readonly IMethodSignature methodSignature;
        private readonly GenericMap genericMap;
        private readonly ITypeSignature instanceType;
        /// <summary>
        /// Non-null only for instance methods on value types; IsValueType and InstanceValueType are
        /// derived from it.
        /// </summary>
        private readonly ITypeSignature valueType; // If this is a value type.

        [Obsolete("Use the other public constructor instead, setting method.DeclaringType as declaringType, and method.GetMethodDefinition() as prototypeMethodDef.")]
        public CanonicalMethodMapping(AspectInfrastructureTask task, IMethod method, GenericMap genericMap)
            : this(task, method.DeclaringType, method, genericMap, method.GetMethodDefinition())
        {
        }

        internal static CanonicalMethodMapping Create(
            AspectInfrastructureTask task, 
            MethodDefDeclaration method )
        {
            // The canonical generic instance supplies the signature and declaring type, while the
            // definition itself is the prototype and supplies the generic context.
            IMethod canonicalMethod = AuxGenericHelper.GetCanonicalGenericInstance(method);
            return new CanonicalMethodMapping(task, canonicalMethod.DeclaringType, canonicalMethod, method.GetGenericContext(GenericContextOptions.None), method);
        }

        public CanonicalMethodMapping(AspectInfrastructureTask task, ITypeSignature declaringType, IMethodSignature methodSignature,
                                      GenericMap genericMap, MethodDefDeclaration prototypeMethodDef)
            : base(task, new MethodMappingInformation(prototypeMethodDef))
        {
            // Instance methods receive the instance as IL argument 0, so parameter n is argument n
            // + 1; static methods use n directly.
            this.shift = prototypeMethodDef.IsStatic ? 0 : 1;
            this.methodSignature = methodSignature;
            this.prototypeMethodDef = prototypeMethodDef;
            this.genericMap = genericMap;

            if (!prototypeMethodDef.IsStatic)
            {
                this.instanceType = declaringType;

                // InstanceType becomes the pointer, while valueType keeps the type itself for
                // indirect loads, boxing and copies.
                if (this.instanceType.IsValueType())
                {
                    // For value types, we need to expose 'by reference' signature in this type mapping.
                    this.valueType = this.instanceType;

                    // The instance is passed as a managed pointer.
                    this.instanceType = new PointerTypeSignature(this.instanceType, true);
                }
            }
        }

        public override MethodMappingWriter CreateWriter()
        {
            return new Writer(this);
        }

        public override bool IsValueType => this.valueType != null;

        public override GenericMap GenericMap => this.genericMap;

        public override IMethodSignature MethodSignature => this.methodSignature;

        public override ITypeSignature InstanceType => this.instanceType;

        public override ITypeSignature InstanceValueType => this.valueType;

        new private class Writer : MethodMappingWriter
        {
            private readonly CanonicalMethodMapping parent;

            public Writer(CanonicalMethodMapping parent)
                : base(parent)
            {
                this.parent = parent;
            }

            /// <summary>
            /// Static methods push null. With cast false, a value-type instance is copied out of
            /// its address and boxed into an object reference; with cast true, the managed pointer
            /// from argument 0 is left on the stack.
            /// </summary>
            public override void EmitLoadInstance(bool cast, InstructionWriter instructionWriter)
            {
                if (!this.parent.prototypeMethodDef.IsStatic)
                {
                    instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);

                    if (this.parent.IsValueType && !cast)
                    {
                        // First, load the instance at this address, then box it.
                        instructionWriter.EmitInstructionLoadIndirect(this.parent.valueType);
                        instructionWriter.EmitConvertToObject(this.parent.valueType);
                    }
                }
                else
                {
                    // for static methods we simply invoke Ldnull to represent null instance
                    instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);
                }
            }

            /// <summary>
            /// A write-back is emitted only for instance methods on value types. The stack gets the
            /// destination address, then whatever loadValueAction pushes. With cast, unbox turns a
            /// boxed value into the address of its contents; without it, the action must push such
            /// an address itself, because cpobj copies from an address into the instance.
            /// </summary>
            public override void EmitStoreInstance(bool cast, InstructionWriter writer, Action<InstructionWriter> loadValueAction)
            {
                if (this.parent.prototypeMethodDef.IsStatic || !this.parent.IsValueType)
                    return;

                writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                loadValueAction(writer);

                if (cast)
                {
                    writer.EmitInstructionType(OpCodeNumber.Unbox, this.parent.valueType);
                }

                writer.EmitInstructionType(OpCodeNumber.Cpobj, this.parent.valueType);
            }

            public override void EmitStoreContextItemIntoLocal(MethodMappingContextItem methodMappingContextItem,
                                                               InstructionWriter instructionWriter, ref ILocalStorage local,
                                                               out bool mayBeNull)
            {
                // Context items are not supported by this mapping; every call throws.
                throw new InvalidOperationException();
            }

            /// <summary>
            /// Example: parameter 0 of an instance method is loaded with ldarg 1. For a by-ref
            /// parameter the argument holds an address, so an indirect load of the element type,
            /// with custom modifiers and the managed pointer stripped, pushes the value.
            /// </summary>
            public override void EmitLoadArgument(int index, InstructionWriter instructionWriter)
            {
                instructionWriter.EmitInstructionInt16(OpCodeNumber.Ldarg, (short) (index + this.parent.shift));

                ITypeSignature parameterType = this.MethodMapping.MethodSignature.GetParameterType(index);

                if (parameterType.IsByRef())
                {
                    instructionWriter.EmitInstructionLoadIndirect(
                        parameterType.GetNakedType(TypeNakingOptions.IgnoreCustomModifiers | TypeNakingOptions.IgnoreManagedPointers));
                }
            }

            public override bool CanLoadArgumentAddress => true;

            // For a parameter passed by reference, the argument value already is the address.
            public override void EmitLoadArgumentAddress(int index, InstructionWriter instructionWriter)
            {
                ITypeSignature parameterType = this.MethodMapping.MethodSignature.GetParameterType(index);

                if (parameterType.IsByRef())
                {
                    instructionWriter.EmitInstructionInt16(OpCodeNumber.Ldarg, (short)(index + this.parent.shift));
                    return;
                }

                // Other parameters use ldarga, the address of the argument slot itself.
                instructionWriter.EmitInstructionInt16(OpCodeNumber.Ldarga, (short) (index + this.parent.shift));
            }

            /// <summary>
            /// Pushes the argument, which holds the address for a by-ref parameter, then the value
            /// from getValueAction, and stores through the address using the parameter's element
            /// type; stind needs address first, then value.
            /// </summary>
            public override void EmitStoreByRefArgument(int index, Action<InstructionWriter> getValueAction, InstructionWriter instructionWriter)
            {
                instructionWriter.EmitInstructionInt16(OpCodeNumber.Ldarg, (short) (index + this.parent.shift));

                getValueAction(instructionWriter);

                instructionWriter.EmitInstructionStoreIndirect(
                    this.MethodMapping.MethodSignature.GetParameterType(index)
                    .GetNakedType(TypeNakingOptions.IgnoreCustomModifiers | TypeNakingOptions.IgnoreManagedPointers));
            }
        }
    }
}
