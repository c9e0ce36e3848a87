/*
 * Implements ILocalVariable for a variable owned by a syntax method body rather than by a numbered
 * slot. Its slot is always null, and both its parent element and its parent method body are the
 * owning body.
 */
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class StackVariable : ILocalVariable
    {
        private readonly ITypeSignature variableType;
        private readonly SyntaxMethodBody methodBody;
        internal StackVariable(ITypeSignature variableType, SyntaxMethodBody methodBody, string name)
        {
            this.variableType = variableType;
            this.methodBody = methodBody;
            this.Name = name;
        }

        IMethodBody IMethodBodyElement.ParentMethodBody => this.methodBody;

        IMethodBodyElement IMethodBodyElement.ParentElement => this.methodBody;

        MethodBodyElementKind IMethodBodyElement.MethodBodyElementKind => MethodBodyElementKind.VariableReference;

        public string Name { get; private set; }
        /// <summary>
        /// The reflection type is resolved on each read, with no generic type or method arguments.
        /// </summary>
        System.Type ILocalVariable.VariableType => this.VariableType.GetSystemType( null, null );

        int? ILocalVariable.Slot => null;
        public ITypeSignature VariableType => this.variableType;
    }
}
