/*
 * Standalone signature holding a method's local variables in a collection owned by this
 * declaration; it cannot be written as an IL reference.
 */
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.CodeModel
{
    public class LocalVariablesSignatureDeclaration : StandaloneSignatureDeclaration
    {
        public LocalVariablesSignatureDeclaration()
            : base( StandaloneSignatureKind.LocalVariables )
        {
            this.LocalVariables = new LocalVariableDeclarationCollection( this, "localVariables" );
        }

        public LocalVariableDeclarationCollection LocalVariables { get; }

        internal override void WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
        {
            // Any attempt to emit it as a referenced operand fails with an invalid-operation
            // exception.
            throw ExceptionHelper.Core.CreateInvalidOperationException( "CannotWriteReferenceOfLocalVariables" );
        }
    }
}
