/*
 * Models a field access inside a syntax method body: the field, an optional instance expression, a
 * volatile flag and an alignment, all fixed at construction. The reflection-facing interface turns
 * the field into a FieldInfo using the parent body's generic type and method arguments. Whether
 * the access can be reordered depends on both the volatile flag and the instance expression.
 */
using System.Reflection;
using PostSharp.Collections;
using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectWeaver;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class FieldExpression : Expression, IFieldExpression
    {
        internal FieldExpression( SyntaxMethodBody methodBody, IField field, Expression instance, bool isVolatile, AddressAlignment alignment)
            : base( methodBody )
        {
            Alignment = alignment;
            Field = field;
            IsVolatile = isVolatile;
            Instance = instance;
        }

        public IField Field { get; private set; }

        public Expression Instance { get; private set; }

        public bool IsVolatile { get; private set; }

        public AddressAlignment Alignment { get; private set; }

        #region IFieldExpression Members

        System.Reflection.FieldInfo IFieldExpression.Field
        {
            // Resolution runs on every read and binds generic parameters against the owning method
            // body's arguments.
            get { return this.Field.GetSystemField(ParentMethodBody.GenericTypeArguments, ParentMethodBody.GenericMethodArguments, BindingOptions.Default); }
        }

        IExpression IFieldExpression.Instance
        {
            get { return this.Instance; }
        }

        #endregion

        #region IMethodBodyElement Members

        public override MethodBodyElementKind MethodBodyElementKind
        {
            get { return MethodBodyElementKind.FieldExpression; }
        }

        #endregion

        public override ITypeSignature ReturnType
        {
            get
            {
                return this.Field.FieldType;
            }
        }

        public override bool CanReorder
        {
            get
            {
                // False if volatile; otherwise defers to the instance, and a null Instance imposes
                // no restriction. Example: a non-volatile field read through a non-reorderable
                // instance yields false.
                return !this.IsVolatile && (this.Instance == null || this.Instance.CanReorder);
            }
        }
    }
}
