/*
 * Represents a constructor call that creates an object, holding the constructor and its argument
 * expressions. The expression's type is the constructor's declaring type.
 */
using System.Collections.Generic;
using PostSharp.Collections;
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public class NewObjectExpression : Expression, INewObjectExpression
    {
        internal NewObjectExpression(SyntaxMethodBody methodBody, IMethod constructor, ExpressionCollection arguments) : base( methodBody )
        {
            this.Arguments = arguments;
            this.Constructor = constructor;
        }

        public ExpressionCollection Arguments { get; private set; }

        public override MethodBodyElementKind MethodBodyElementKind => MethodBodyElementKind.NewObject;

        public override ITypeSignature ReturnType => this.Constructor.DeclaringType;

        public IMethod Constructor { get; private set; }
        /// <summary>
        /// The interface view resolves the constructor to a reflection ConstructorInfo each time it
        /// is read, using the parent method body's generic type and method arguments to bind it.
        /// </summary>
        System.Reflection.ConstructorInfo INewObjectExpression.Constructor { get { return (System.Reflection.ConstructorInfo) this.Constructor.GetSystemMethod( ParentMethodBody.GenericTypeArguments, ParentMethodBody.GenericMethodArguments, BindingOptions.Default ); } }

        IList<IExpression> INewObjectExpression.Arguments { get { return this.Arguments; } }
    }
}
