/*
 * Provides a method mapping for the MoveNext method of an async interception state machine. In
 * this method the intercepted instance lives in a field of the state machine, and ldarg.0 refers
 * to the state machine itself. Signatures and the instance type are taken from a base mapping and
 * remapped through an additional generic map. Every requested local storage becomes a new private
 * field on the state-machine type. The nested Writer emits the IL that loads or writes back the
 * instance and refuses any access to arguments.
 */
using System;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    // Async state machine transformation treats method parameters as regular locals. This mapping is required to evaluate potentially unstable
    // method arguments and store them in state machine.
    internal class AsyncInterceptionMoveNextMethodMapping : MethodMapping
    {
        private readonly TypeDefDeclaration stateMachineTypeDef;
        private readonly GenericMap genericMap;
        private readonly ITypeSignature instanceType;
        private readonly ITypeSignature valueType;
        private readonly IField instanceField;
        private readonly IMethodSignature methodSignature;

        /// <summary>
        /// Combines the base mapping's generic map with directGenericMap. Signatures are remapped
        /// only when directGenericMap is not empty and are otherwise reused as they are. For a
        /// static method, instanceType and valueType stay null.
        /// </summary>
        public AsyncInterceptionMoveNextMethodMapping( MethodMapping baseMethodMapping, TypeDefDeclaration stateMachineTypeDef, 
                                                       GenericMap directGenericMap, FieldDefDeclaration instanceFieldDef) 
            : base( baseMethodMapping.Task, baseMethodMapping.MethodMappingInformation )
        {
            this.stateMachineTypeDef = stateMachineTypeDef;
            // The field is referenced through GetCanonicalGenericInstance, in the same way as the
            // fields that DefineLocalStorage adds.
            this.instanceField = GenericHelper.GetCanonicalGenericInstance( instanceFieldDef );
            this.genericMap = baseMethodMapping.GenericMap.Apply( directGenericMap );
            this.methodSignature = directGenericMap.IsEmpty
                ? baseMethodMapping.MethodSignature
                : baseMethodMapping.MethodSignature.MapGenericArguments( directGenericMap );

            if ( !baseMethodMapping.MethodMappingInformation.IsStatic )
            {
                this.instanceType = directGenericMap.IsEmpty
                    ? baseMethodMapping.InstanceType
                    : baseMethodMapping.InstanceType.MapGenericArguments( directGenericMap );

                if ( baseMethodMapping.IsValueType )
                    this.valueType = directGenericMap.IsEmpty
                        ? baseMethodMapping.InstanceValueType
                        : baseMethodMapping.InstanceValueType.MapGenericArguments( directGenericMap );
            }
        }

        public override GenericMap GenericMap
        {
            get { return this.genericMap; }
        }

        public override IMethodSignature MethodSignature
        {
            get { return this.methodSignature; }
        }

        public override ITypeSignature InstanceType
        {
            get { return this.instanceType; }
        }

        public override bool IsValueType
        {
            // Is true only when the constructor assigned valueType, which happens for a non-static
            // mapping whose base is a value type.
            get { return this.valueType != null; }
        }

        public override ITypeSignature InstanceValueType
        {
            get { return this.valueType; }
        }

        public override MethodMappingWriter CreateWriter()
        {
            return new Writer( this );
        }

        /// <summary>
        /// Each call adds a new field to the state-machine type. GetUniqueName keeps repeated names
        /// apart, so two requests for the same name get fields with different names.
        /// </summary>
        public override ILocalStorage DefineLocalStorage( ITypeSignature type, InstructionBlock instructionBlock,
                                                          string name = null, bool longLived = true )
        {
            // Define a state machine field where to store the value of the evaluated argument.
            var field = new FieldDefDeclaration
            {
                Name = this.stateMachineTypeDef.Fields.GetUniqueName( DebuggerSpecialNames.GetDeclarationSpecialName( name ) ),
                Attributes = System.Reflection.FieldAttributes.Private,
                FieldType = type
            };

            this.stateMachineTypeDef.Fields.Add( field );

            return new StateMachineLocalStorage( GenericHelper.GetCanonicalGenericInstance( field ) );
        }

        private class Writer : MethodMappingWriter
        {
            private readonly AsyncInterceptionMoveNextMethodMapping parent;
            /// <summary>
            /// Is created on the first cast load of a value-type instance, and later loads reuse
            /// it.
            /// </summary>
            private ILocalStorage instanceLocal;

            public Writer( AsyncInterceptionMoveNextMethodMapping parent )
                : base( parent )
            {
                this.parent = parent;
            }

            /// <summary>
            /// A static mapping pushes null. Once instanceLocal exists, the address of the unboxed
            /// copy is pushed, and it is re-boxed when no cast is asked for. On the first cast of a
            /// value type, the stack goes through these steps: address, address; then ldfld adds
            /// the boxed object; unbox turns that into a pointer; cpobj consumes the destination
            /// and the source. This leaves a single address of the filled local.
            /// </summary>
            public override void EmitLoadInstance(bool cast, InstructionWriter instructionWriter )
            {
                if ( this.parent.MethodMappingInformation.IsStatic )
                {
                    instructionWriter.EmitInstruction( OpCodeNumber.Ldnull );
                    return;
                }

                if ( this.instanceLocal != null )
                {
                    this.instanceLocal.EmitLoadAddress( instructionWriter );
                    if ( !cast )
                    {
                        // Ldobj reads the copy and Box turns it back into an object, matching the
                        // uncast form that is read from the field.
                        instructionWriter.EmitInstructionType( OpCodeNumber.Ldobj, this.parent.InstanceValueType );
                        instructionWriter.EmitInstructionType( OpCodeNumber.Box, this.parent.InstanceValueType );
                        return;
                    }

                    return;
                }

                var isValueType = this.parent.IsValueType;
                if ( isValueType && cast )
                {
                    // We use a dedicated local for unboxings because, if we use the same local as a box and a cast occurs,
                    // the verifier doesn't understand that the unboxing cast necessarily produces the right type.

                    this.instanceLocal = this.parent.DefineLocalStorage( this.parent.InstanceValueType,
                                                                         instructionWriter.MethodBody.RootInstructionBlock, "instanceValue" );
                    this.instanceLocal.EmitLoadAddress( instructionWriter );

                    instructionWriter.EmitInstruction( OpCodeNumber.Dup );
                }

                instructionWriter.EmitInstruction( OpCodeNumber.Ldarg_0 );
                instructionWriter.EmitInstructionField( OpCodeNumber.Ldfld, this.parent.instanceField );

                if ( cast )
                {
                    if ( isValueType )
                    {
                        instructionWriter.EmitInstructionType( OpCodeNumber.Unbox, this.parent.InstanceValueType );
                        instructionWriter.EmitInstructionType( OpCodeNumber.Cpobj, this.parent.InstanceValueType );
                    }
                    else
                    {
                        // A reference-type instance is cast from the field's type to the mapped
                        // instance type.
                        instructionWriter.EmitInstructionType( OpCodeNumber.Castclass, this.parent.InstanceType );
                    }
                }
            }

            /// <summary>
            /// The value is boxed only when cast is false; when cast is true it is stored as the
            /// loader leaves it.
            /// </summary>
            public override void EmitStoreInstance( bool cast, InstructionWriter writer, Action<InstructionWriter> loadValueAction )
            {
                // The field holds the instance boxed: only a value-type instance, changed by the advice, is written back.
                if ( this.parent.MethodMappingInformation.IsStatic || !this.parent.IsValueType )
                    return;

                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                loadValueAction( writer );
                if ( !cast )
                    writer.EmitInstructionType( OpCodeNumber.Box, this.parent.InstanceValueType );
                writer.EmitInstructionField( OpCodeNumber.Stfld, this.parent.instanceField );
            }

            public override void EmitLoadArgument( int index, InstructionWriter instructionWriter )
            {
                // The arguments of the intercepted call are in the advice arguments, not in fields of this state machine.
                throw new NotSupportedException( "The MoveNext method of the async interception state machine holds no argument." );
            }

            /// <summary>
            /// For the same reason as EmitLoadArgument, by-ref arguments cannot be written back
            /// from this method.
            /// </summary>
            public override void EmitStoreByRefArgument( int index, Action<InstructionWriter> getValueAction, InstructionWriter instructionWriter )
            {
                throw new NotSupportedException( "The MoveNext method of the async interception state machine holds no argument." );
            }
        }
    }
}
