using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Collections;
using PostSharp.Extensibility;

namespace PostSharp.Reflection.MethodBody
{
    /// <summary>
    /// Service of the weaver that gives the body of a method of the assembly being built.
    /// </summary>
    public interface IMethodBodyService : IService
    {
        IMethodBody GetMethodBody( MethodBase method, MethodBodyAbstractionLevel abstractionLevel );
    }

    /// <summary>
    /// Body of a method: its root block.
    /// </summary>
    public interface IMethodBody
    {
        MethodBase Method { get; }

        IBlockExpression RootBlock { get; }
    }

    /// <summary>
    /// Element of a method body: an expression, a block, a local variable.
    /// </summary>
    public interface IMethodBodyElement
    {
        IMethodBody ParentMethodBody { get; }

        IMethodBodyElement ParentElement { get; }

        MethodBodyElementKind MethodBodyElementKind { get; }
    }

    /// <summary>
    /// Local variable of a method body (a slot of the IL, or a variable standing for a value left on the evaluation stack).
    /// </summary>
    public interface ILocalVariable : IMethodBodyElement
    {
        string Name { get; }

        Type VariableType { get; }

        /// <summary>Index of the variable in the local signature, or <c>null</c> for a stack variable.</summary>
        int? Slot { get; }
    }

    /// <summary>
    /// Exception handler of a protected block.
    /// </summary>
    public interface IExceptionHandler : ILinkedListNode<IExceptionHandler>
    {
        ExceptionHandlerKind ExceptionHandlerKind { get; }

        Type ExceptionType { get; }

        IBlockExpression TryBlock { get; }

        IBlockExpression HandlerBlock { get; }

        IBlockExpression FilterBlock { get; }

        ILocalVariable HandlerLocalVariable { get; }

        ILocalVariable FilterLocalVariable { get; }
    }

    /// <summary>
    /// Assignment of a value to a local variable in a sequence.
    /// </summary>
    public sealed class LocalVariableAssignment
    {
        public LocalVariableAssignment( ILocalVariable localVariable, IExpression expression )
        {
            this.LocalVariable = localVariable;
            this.Expression = expression;
        }

        public ILocalVariable LocalVariable { get; }

        public IExpression Expression { get; }
    }
}
