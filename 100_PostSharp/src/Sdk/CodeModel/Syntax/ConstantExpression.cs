/*
 * Holds a literal value together with a type signature supplied by the caller; nothing here checks
 * the value against that type.
 */
#region

using PostSharp.Reflection.MethodBody;

#endregion

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class ConstantExpression : Expression, IConstantExpression
    {
        private readonly ITypeSignature type;

        internal ConstantExpression(SyntaxMethodBody methodBody, ITypeSignature type, object value)
            : base(methodBody)
        {
            this.type = type;
            this.Value = value;
        }

        public override MethodBodyElementKind MethodBodyElementKind =>MethodBodyElementKind.ConstantExpression;

        public override ITypeSignature ReturnType => this.type;

        public object Value { get; private set; }

        /// <summary>
        /// A constant has no effect whose order matters, so it is always reorderable, which also
        /// lets Expression.Clone copy it.
        /// </summary>
        public override bool CanReorder => true;
    }
}
