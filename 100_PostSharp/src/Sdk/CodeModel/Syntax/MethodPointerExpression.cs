/*
 * Represents taking the address of a method as a syntax node, storing the method and an instance
 * expression. Its type is built once in the constructor as a method pointer type over a new
 * MethodSignature made from the method. The IMethodPointerExpression view resolves the method to a
 * MethodBase using the parent body's generic arguments. The node always reports that it can be
 * reordered.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Reflection.MethodBody;
using System.Reflection;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.AspectWeaver;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class MethodPointerExpression : Expression, IMethodPointerExpression
    {
        private readonly ITypeSignature type;

        internal MethodPointerExpression( SyntaxMethodBody methodBody, IMethod method, Expression instance )
            : base (methodBody)
        {
            this.Instance = instance;
            this.Method = method;
            // The method is cast to IMethodSignature, so a method object without that interface
            // raises InvalidCastException. The type is built eagerly, so ReturnType returns the
            // same instance on every read.
            this.type = new MethodPointerTypeSignature(new MethodSignature((IMethodSignature)method));
        }

        public Expression Instance { get; private set; }

        public IMethod Method { get; private set; }

        #region IMethodPointerExpression Members

        IExpression IMethodPointerExpression.Instance
        {
            get { return Instance; }
        }

        MethodBase IMethodPointerExpression.Method
        {
            // Resolves through the parent body's generic type and method arguments, binding a
            // generic callee to the instantiation the body uses.
            get { return this.Method.GetSystemMethod(ParentMethodBody.GenericTypeArguments, ParentMethodBody.GenericMethodArguments, BindingOptions.Default); }
        }

        #endregion

        #region IMethodBodyElement Members

        public override MethodBodyElementKind MethodBodyElementKind
        {
            get { return MethodBodyElementKind.MethodPointerExpression; }
        }
        #endregion


        public override ITypeSignature ReturnType
        {
            get { return this.type; }
        }

        public override bool CanReorder
        {
            get
            {
                // Returns true unconditionally, so this node may be moved among neighbouring
                // expressions.
                return true;
            }
        }
    }
}
