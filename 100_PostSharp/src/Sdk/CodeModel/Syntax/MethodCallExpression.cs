/*
 * Models a method call inside a syntax method body: the target method, an optional instance, an
 * argument collection, virtual and tail flags and an optional constrained type. The constructor
 * freezes the arguments and computes the return type once, so later reads of ReturnType only
 * return the stored value. The reflection-facing members resolve the method and the constrained
 * type to reflection objects, using the parent method body's generic type and method arguments.
 */
using System;
using System.Reflection;
using PostSharp.Collections;
using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.AspectWeaver;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class MethodCallExpression : Expression, IMethodCallExpression
    {
        /// <summary>
        /// Holds the generic-mapped type computed in the constructor; it is not recomputed if
        /// generic context changes.
        /// </summary>
        private readonly ITypeSignature returnType;
        internal MethodCallExpression(SyntaxMethodBody methodBody, IMethod method, Expression instance, ExpressionCollection arguments, ITypeSignature returnType, bool isVirtual, bool isTail, ITypeSignature constrainedType)
            : base(methodBody)
        {
            this.ConstrainedType = constrainedType;
            this.IsTail = isTail;
            this.IsVirtual = isVirtual;
            this.Method = method;
            this.Instance = instance;
            this.Arguments = arguments;
            // The caller's collection object is stored as is, not copied, and is frozen here.
            arguments.Freeze();
            // An explicit returnType wins; if null, the method signature's return type is used.
            // Either way it is mapped through the method's generic context, so generic parameters
            // are replaced by the arguments the method reference carries. The casts require the
            // method to implement IMethodSignature and IGeneric.
            this.returnType = (returnType ?? ((IMethodSignature)method).ReturnType).MapGenericArguments(((IGeneric)method).GetGenericContext(GenericContextOptions.None));
        }

        public IMethod Method { get; private set; }

        public ExpressionCollection Arguments { get; private set; }

        public bool IsVirtual { get; private set; }

        public bool IsTail { get; private set; }

        public ITypeSignature ConstrainedType { get; private set; }

        public Expression Instance { get; private set; }

        #region IMethodCallExpression Members

        MethodBase IMethodCallExpression.Method
        {
            get { return this.Method.GetSystemMethod(ParentMethodBody.GenericTypeArguments, ParentMethodBody.GenericMethodArguments, BindingOptions.Default); }
        }

        System.Collections.Generic.IList<IExpression> IMethodCallExpression.Arguments
        {
            get { return this.Arguments; }
        }

        IExpression IMethodCallExpression.Instance
        {
            get { return this.Instance; }
        }

        Type IMethodCallExpression.ConstrainedType
        {
            // Yields null when no constrained type was given, instead of attempting resolution.
            get { return this.ConstrainedType?.GetSystemType(ParentMethodBody.GenericTypeArguments, ParentMethodBody.GenericMethodArguments, BindingOptions.Default); }
        }

        #endregion

        #region IMethodBodyElement Members

        public override MethodBodyElementKind MethodBodyElementKind
        {
            get { return MethodBodyElementKind.MethodCallExpression; }
        }

        #endregion

        public override ITypeSignature ReturnType
        {
            get { return this.returnType; }
        }
    }
}
