/*
 * Redirects a method mapping so the original public method's instance and parameters are read from
 * fields of a state machine type. The constructor resolves canonical generic instances of those
 * fields and reports PS0208 for any parameter without one. The nested Writer emits IL that reaches
 * these fields through argument 0. Long-lived locals become new private fields on the state
 * machine type, while short-lived ones fall back to the base mapping. Storing by-ref arguments and
 * storing context items are not supported.
 */
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Utilities;
using System;

namespace PostSharp.Sdk.AspectInfrastructure
{
    internal sealed class StateMachineMethodMapping : CanonicalMethodMapping
    {
        private readonly TypeDefDeclaration stateMachineType;
        /// <summary>
        /// Assigned only when the public method is not static; for a static method it stays null.
        /// </summary>
        private readonly IField instanceField;
        /// <summary>
        /// Stays null when the public method has no parameters; an element stays null when no
        /// matching state machine field was found.
        /// </summary>
        private readonly IField[] parameterFields;

        public StateMachineMethodMapping(
            AspectInfrastructureTask task,
            IMethodSignature methodSignature,
            GenericMap genericMap,
            StateMachineInfo stateMachineInfo )
            : base( task, stateMachineInfo.PublicMethod.DeclaringType, methodSignature, genericMap,
                    stateMachineInfo.PublicMethod )
        {
            MethodDefDeclaration publicMethod = stateMachineInfo.PublicMethod;

            this.stateMachineType = stateMachineInfo.StateMachineType;

            if ( !publicMethod.IsStatic )
            {
                this.instanceField =
                    GenericHelper.GetCanonicalGenericInstance( stateMachineInfo.InstanceField );
            }

            if ( publicMethod.Parameters.Count > 0 )
            {
                // Positions in this array match the public method's parameter positions, so
                // EmitLoadArgument can index it directly.
                this.parameterFields = new IField[publicMethod.Parameters.Count];

                for ( int i = 0; i < this.parameterFields.Length; i++ )
                {
                    ParameterDeclaration parameter = publicMethod.Parameters[i];
                    string parameterName = parameter.Name;
                    FieldDefDeclaration parameterField = stateMachineInfo.GetParameterField( parameter );

                    if ( parameterField != null )
                    {
                        this.parameterFields[i] =
                            GenericHelper.GetCanonicalGenericInstance( parameterField );
                    }
                    else
                    {
                        // The loop continues after reporting the error, so this slot stays null
                        // and EmitLoadArgument later emits a default value for it.
                        PostSharp.CoreMessageSource.Instance.Write(
                            publicMethod,
                            SeverityType.Error,
                            "PS0208",
                            new object[] { parameterName, publicMethod } );
                    }
                }
            }
        }

        public override ILocalStorage DefineLocalStorage(
            ITypeSignature type,
            InstructionBlock instructionBlock,
            string name = null,
            bool longLived = true)
        {
            // A long-lived value is kept in a field of the state machine type instead of in a
            // local of the current method body.
            if ( longLived )
            {
                // The name starts from a debugger special name built from the requested name and
                // is made unique among the type's existing fields, so repeated requests with the
                // same name each get a distinct field.
                FieldDefDeclaration field = new FieldDefDeclaration
                {
                    Name = this.stateMachineType.Fields.GetUniqueName( DebuggerSpecialNames.GetDeclarationSpecialName(name, null, DebuggerSpecialDeclarationKind.Other) ),
                    Attributes = FieldAttributes.Private,
                    FieldType = type
                };

                this.stateMachineType.Fields.Add( field );

                // The field is wrapped as its canonical generic instance so that references to it
                // also resolve when the state machine type is generic.
                return new StateMachineLocalStorage(
                    GenericHelper.GetCanonicalGenericInstance( field ) );
            }
            else
            {
                return base.DefineLocalStorage( type, instructionBlock, name, false );
            }

        }

        public override MethodMappingWriter CreateWriter()
        {
            return new Writer( this );
        }

        private sealed class Writer : MethodMappingWriter
        {
            private readonly StateMachineMethodMapping parent;

            public Writer( StateMachineMethodMapping parent )
                : base( parent )
            {
                this.parent = parent;

            }

            public override void EmitLoadInstance(
                bool cast,
                InstructionWriter instructionWriter )
            {
                if (!parent.MethodMappingInformation.IsStatic)
                {
                    // Argument 0 is the state machine object, whose field holds the original
                    // instance.
                    instructionWriter.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    instructionWriter.EmitInstructionField(OpCodeNumber.Ldfld, parent.instanceField);

                    // The value-type instance is converted to object only when cast is false; when
                    // cast is true it is left as the raw field value.
                    if ( this.parent.IsValueType && !cast )
                    {
                        instructionWriter.EmitConvertToObject( this.parent.instanceField.FieldType );
                    }
                }
                else
                {
                    // A static method has no instance, so null is pushed instead.
                    instructionWriter.EmitInstruction( OpCodeNumber.Ldnull );
                }
            }

            public override void EmitLoadArgument(
                int index,
                InstructionWriter instructionWriter )
            {
                // Each index is a parameter position of the public method.
                IField parameterField = parent.parameterFields[index];

                if (parameterField != null)
                {
                    instructionWriter.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    instructionWriter.EmitInstructionField( OpCodeNumber.Ldfld, parameterField );

                }
                else
                {
                    ITypeSignature parameterType = parent.MethodSignature.GetParameterType( index );

                    // A parameter without a field is loaded as its type's default value; for a
                    // reference type this is null.
                    if ( !parameterType.IsValueType() )
                    {
                        instructionWriter.EmitInstruction( OpCodeNumber.Ldnull );
                    }
                    else
                    {
                        // For a value type the default comes from a new short-lived local: ldloca
                        // and initobj zero it, then ldloc pushes it, so an int parameter loads as
                        // 0.
                        LocalVariableSymbol defaultValueLocal =
                            instructionWriter.CurrentInstructionSequence.ParentInstructionBlock.DefineLocalVariable(
                                parameterType,
                                DebuggerSpecialNames.GetVariableSpecialName( instructionWriter.MethodBody.Domain, null,
                                                                             DebuggerSpecialVariableKind.ShortLived ) );

                        instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, defaultValueLocal );
                        instructionWriter.EmitInstructionType( OpCodeNumber.Initobj, parameterType );
                        instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, defaultValueLocal );
                    }
                }
            }

            public override void EmitStoreByRefArgument(
                int index,
                Action<InstructionWriter> getValueAction,
                InstructionWriter instructionWriter )
            {
                // This mapping always throws here.
                throw new NotSupportedException();
            }

            public override void EmitStoreInstance(
                bool cast,
                InstructionWriter writer,
                Action<InstructionWriter> loadValueAction )
            {
                // The state machine object is pushed before the value because stfld takes the
                // target first and the value second.
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                loadValueAction( writer );

                // When cast is true and the type is a value type, the loaded value is an object
                // and is converted back to the field's type before it is stored.
                if ( cast && this.parent.IsValueType )
                {
                    writer.EmitConvertFromObject( this.parent.instanceField.FieldType );
                }

                writer.EmitInstructionField( OpCodeNumber.Stfld, parent.instanceField );
            }

            public override void EmitStoreContextItemIntoLocal(
                MethodMappingContextItem methodMappingContextItem,
                InstructionWriter instructionWriter,
                ref ILocalStorage local,
                out bool mayBeNull )
            {
                // This mapping always throws here.
                throw new NotSupportedException();
            }
        }
    }
}
