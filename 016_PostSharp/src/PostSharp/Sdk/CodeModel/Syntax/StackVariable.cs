/*
 * Describes a variable that lives on the evaluation stack rather than in a numbered local slot,
 * tied to the method body that created it. It is exposed through ISyntaxLocalVariable: both its
 * parent element and its parent method body are that method body, its kind is always
 * StackVariableIdentifier, and its slot is always null.
 */
using System;
using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// An element representing a local variable on the stack.
    /// </summary>
    public sealed class StackVariable : ISyntaxLocalVariable
    {
        private readonly ITypeSignature variableType;
        private readonly SyntaxMethodBody methodBody;
        private string name;

        internal StackVariable( ITypeSignature variableType, SyntaxMethodBody methodBody, string name)
        {
            this.variableType = variableType;
            this.methodBody = methodBody;
            this.Name = name;
        }

        #region ISyntaxLocalVariable Members

        ISyntaxMethodBody ISyntaxElement.ParentMethodBody
        {
            get { return methodBody; }
        }

        ISyntaxElement ISyntaxElement.ParentElement
        {
            // The parent element is the owning method body itself, not an enclosing expression.
            get { return methodBody; }
        }

        SyntaxElementKind ISyntaxElement.SyntaxElementKind
        {
            get { return SyntaxElementKind.StackVariableIdentifier; }
        }



        Type ISyntaxLocalVariable.VariableType
        {
            // Resolved with null generic type and method arguments, whereas expressions pass their
            // method body's generic arguments.
            get { return this.VariableType.GetSystemType(null, null); }
        }

        int? ISyntaxLocalVariable.Slot
        {
            // No slot index exists for a stack variable, so callers always get null.
            get { return null; }
        }

        #endregion

        #region INamedElement Members

        /// <summary>
        /// Gets the name of the element.
        /// </summary>
        public string Name
        {
            get { return name; }
            private set { this.name = value; }
        }

        #endregion

        /// <summary>
        /// Gets the type of the variable.
        /// </summary>
        public ITypeSignature VariableType
        {
            get { return variableType; }
        }
    }
}
