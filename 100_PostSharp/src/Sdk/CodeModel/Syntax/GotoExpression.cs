/*
 * Represents an unconditional jump to an InstructionSequence as a syntax-tree expression. The jump
 * yields no value, so its type is the method body's void type. Through IGotoExpression, the target
 * is exposed as an IBlockExpression.
 */
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.AspectWeaver;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class GotoExpression : Expression, IGotoExpression
    {
        internal GotoExpression(SyntaxMethodBody methodBody, InstructionSequence branchTarget)
            : base(methodBody)
        {
            this.Target = branchTarget;
        }

        public InstructionSequence Target { get; private set; }

        #region IGotoExpression Members

        IBlockExpression IGotoExpression.Target
        {
            // Returns the stored InstructionSequence as is, which relies on InstructionSequence
            // being usable as an IBlockExpression.
            get { return this.Target; }
        }

        #endregion

        #region IMethodBodyElement Members

        public override MethodBodyElementKind MethodBodyElementKind
        {
            get { return MethodBodyElementKind.GotoExpression; }
        }

        #endregion

        public override ITypeSignature ReturnType
        {
            get
            {
                return this.ParentMethodBody.VoidType;
            }
        }
    }
}
