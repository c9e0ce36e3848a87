/*
 * Copies an instruction block from one method body into another and turns the source's parameters
 * and `this` into local variables of the target. Referenced types, methods and fields are
 * re-instantiated through a generic map. InlineBlock is the entry point: it builds a rewriter over
 * the source block's body and hands the block to the BodyCopyTransform base. The base then calls
 * the overrides below for each parameter access, instance load and member reference it copies.
 */
using System;
using PostSharp.Sdk.CodeModel;

internal abstract class MethodBodyInliner : MethodTransformBase
{
    private class InlinedBodyRewriter : BodyCopyTransform
    {
        #region Fields
        readonly LocalVariableSymbol instanceVariable;
        readonly LocalVariableSymbol[] parameterVariables;
        /// <summary>
        /// Indexed like parameterVariables. A true entry marks a parameter that the exception
        /// messages below call ByRef; its local is only ever reached through its address.
        /// </summary>
        readonly bool[] takeAddressOfParameterVariable;
        readonly GenericMap genericMap;
        #endregion

        #region Constructors
        private InlinedBodyRewriter( MethodBodyDeclaration sourceMethodBody, MethodBodyDeclaration targetMethodBody, LocalVariableSymbol instanceVariable, LocalVariableSymbol[] parameterVariables, bool[] takeAddressOfParameterVariable, GenericMap genericMap )
            : base( sourceMethodBody, targetMethodBody )
        {
            this.instanceVariable = instanceVariable;
            this.genericMap = genericMap;
            this.takeAddressOfParameterVariable = takeAddressOfParameterVariable;
            this.parameterVariables = parameterVariables;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Both arrays are indexed by the source method's parameter index, so each needs an entry
        /// for every parameter the copied block touches.
        /// </summary>
        public static InstructionBlock InlineBlock( InstructionBlock sourceInstructionBlock, MethodBodyDeclaration targetMethodBody, LocalVariableSymbol instanceVariable, LocalVariableSymbol[] parameterVariables, bool[] takeAddressOfParameterVariable, GenericMap genericMap  )
        {
            InlinedBodyRewriter rewriter = new InlinedBodyRewriter( sourceInstructionBlock.MethodBody, targetMethodBody, instanceVariable, parameterVariables, takeAddressOfParameterVariable, genericMap );
            return rewriter.MapInstructionBlock( sourceInstructionBlock );
        }
        #endregion

        #region Overriden inherited methods
        protected override void EmitLoadParameter( int parameterIndex, InstructionWriter writer )
        {
            // A load of a flagged parameter becomes ldloca, so the stack gets the local's address
            // where the source code had a reference. Unflagged parameters become a plain ldloc.
            if (this.takeAddressOfParameterVariable[parameterIndex])
            {
                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, this.parameterVariables[parameterIndex] );
                return;
            }

            writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.parameterVariables[parameterIndex] );
        }

        protected override void EmitLoadParameterAddress( int parameterIndex, InstructionWriter writer )
        {
            // A flagged local is already used through its address, so ldarga here and starg below
            // are refused rather than mapped.
            if (this.takeAddressOfParameterVariable[parameterIndex])
            {
                throw new InvalidOperationException( "Cannot get the address of a ByRef parameter." );
            }

            writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, this.parameterVariables[parameterIndex] );
        }


        protected override void EmitStoreParameter( int parameterIndex, InstructionWriter writer )
        {
            if (this.takeAddressOfParameterVariable[parameterIndex])
            {
                throw new InvalidOperationException( "Cannot set the value of a ByRef parameter." );
            }

            writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.parameterVariables[parameterIndex] );
        }

        protected override void EmitLoadInstance( InstructionWriter writer )
        {
            // The instance is read with ldloc from instanceVariable, so whatever the caller stored
            // there is what the copied code sees as this.
            writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.instanceVariable );
        }

        protected override ITypeSignature MapTypeSignature( ITypeSignature sourceSignature )
        {
            return sourceSignature.MapGenericArguments( this.genericMap );
        }

        protected override IMethod MapMethod( IMethod input )
        {
            // Only generic instances, or methods of generic instance types, carry arguments the
            // map can rewrite; any other method is returned unchanged. Example: a call to
            // List<T>.Add, where the map sends T to int, becomes List<int>.Add.
            if (input.IsGenericInstance || input.DeclaringType.IsGenericInstance)
            {
                GenericMap nestedGenericMap =
                    input.GetGenericContext( GenericContextOptions.None ).Apply( this.genericMap );

                IGenericMethodDefinition methodDefinition = (IGenericMethodDefinition) input.GetMethodDefinition().Translate( input.Module );
                return methodDefinition.GetGenericInstance( nestedGenericMap );
            }

            return input;

        }

        /// <summary>
        /// Unlike MapMethod, every field goes through the translate-and-instantiate path, with no
        /// check on whether its declaring type is generic.
        /// </summary>
        protected override IField MapField( IField input )
        {
            // Translate the generic context.
            GenericMap nestedGenericMap =
                input.GetGenericContext( GenericContextOptions.None ).Apply( this.genericMap );

            // Get the field definition and translate it in the target module.
            var field = input.GetFieldDefinition().Translate( input.Module );

            // Instanciate the generic type.
            return field.GetGenericInstance( nestedGenericMap );
        }
        #endregion
    }
}
