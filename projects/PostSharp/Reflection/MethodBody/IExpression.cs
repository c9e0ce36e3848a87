/*
 * Declares the node shapes of a method body seen as an expression tree. Blocks hold linked lists
 * of items and exception handlers, a statement wraps one expression, and the other interfaces
 * carry their operands as properties. MethodBodyVisitor picks its Visit method by testing which of
 * these interfaces an element implements. Several kinds share one interface, such as the unary and
 * binary operators, so the formatter writes MethodBodyElementKind to tell them apart.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Collections;

namespace PostSharp.Reflection.MethodBody
{
    public interface IExpression : IMethodBodyElement
    {
        /// <summary>Type of the value of the expression (<c>null</c> for a block).</summary>
        Type ReturnType { get; }
    }

    /// <summary>
    /// Block of a method body: its child blocks or statements, its exception handlers and local variables.
    /// </summary>
    public interface IBlockExpression : IExpression, ILinkedListNode<IBlockExpression>, IReadOnlyLinkedList<IExpression>
    {
        /// <summary>
        /// The formatter writes this as its own line, "Label:", before the block, and a goto writes
        /// it as its target; null gives no label line.
        /// </summary>
        string Label { get; }

        /// <summary>
        /// The formatter opens a Block with a bare "{" and any other kind with its lowercased name,
        /// such as "finally {".
        /// </summary>
        ExceptionHandlerKind ExceptionHandlerKind { get; }

        IExceptionHandler ParentExceptionHandler { get; }

        /// <summary>
        /// The visitor walks these in order by following First and then Next until null, before it
        /// walks ExceptionHandlers.
        /// </summary>
        IReadOnlyLinkedList<IExpression> Items { get; }

        IReadOnlyLinkedList<IExceptionHandler> ExceptionHandlers { get; }

        IList<ILocalVariable> LocalVariables { get; }
    }

    /// <summary>
    /// Linear sequence of statements, with the sequences that flow into and out of it.
    /// </summary>
    public interface ISequenceExpression : IBlockExpression
    {
        ReadOnlySinglyLinkedList<ISequenceExpression> Predecessors { get; }

        ReadOnlySinglyLinkedList<ISequenceExpression> Successors { get; }

        ReadOnlySinglyLinkedList<LocalVariableAssignment> LocalVariableAssignments { get; }
    }

    public interface IStatementExpression : IExpression
    {
        IStatementExpression PreviousSibling { get; }

        IStatementExpression NextSibling { get; }

        /// <summary>
        /// The formatter writes this inline and then ends the line with ";".
        /// </summary>
        IExpression Expression { get; }
    }

    /// <summary>
    /// A zeroary expression has no operands, so the formatter writes only its
    /// MethodBodyElementKind.
    /// </summary>
    public interface IZeroaryExpression : IExpression
    {
    }

    /// <summary>
    /// The visitor dispatches AddressOf and ValueOf nodes before plain unary ones, and by default
    /// all of them end in VisitUnaryExpression; the formatter writes them as Kind(Value), such as
    /// Negate(x).
    /// </summary>
    public interface IUnaryExpression : IExpression
    {
        IExpression Value { get; }
    }

    public interface IAddressOfExpression : IUnaryExpression
    {
        bool IsReadOnly { get; }
    }

    public interface IValueOfExpression : IUnaryExpression
    {
        bool IsVolatile { get; }

        AddressAlignment Alignment { get; }
    }

    /// <summary>
    /// The formatter writes Left, then " = " for Assign or the kind name between spaces, then
    /// Right, with no parentheses.
    /// </summary>
    public interface IBinaryExpression : IExpression
    {
        IExpression Left { get; }

        IExpression Right { get; }
    }

    public interface IConditionalExpression : IExpression
    {
        IExpression Condition { get; }

        IExpression IfTrue { get; }

        /// <summary>
        /// This may be null; the visitor's null case and the formatter's check both let a missing
        /// else pass.
        /// </summary>
        IExpression IfFalse { get; }
    }

    public interface IConstantExpression : IExpression
    {
        object Value { get; }
    }

    public interface IGotoExpression : IExpression
    {
        /// <summary>
        /// The base visitor does not descend into Target, and the formatter writes only its Label.
        /// </summary>
        IBlockExpression Target { get; }
    }

    public interface ISwitchExpression : IExpression
    {
        IExpression Condition { get; }

        /// <summary>
        /// The base visitor walks these after Condition, but the formatter does not write them.
        /// </summary>
        IList<IExpression> Targets { get; }
    }

    public interface IParameterExpression : IExpression
    {
        ParameterInfo Parameter { get; }
    }

    public interface ILocalVariableExpression : IExpression
    {
        ILocalVariable LocalVariable { get; }

        /// <summary>The value the variable stands for, when it only holds a value of the evaluation stack.</summary>
        IExpression TrivialValue { get; }

        /// <summary>The assignments (and address-of arguments) that may give the variable its value here.</summary>
        IList<IExpression> GetPossibleAssignments();
    }

    public interface IFieldExpression : IExpression
    {
        FieldInfo Field { get; }

        IExpression Instance { get; }

        bool IsVolatile { get; }

        AddressAlignment Alignment { get; }
    }

    public interface IMetadataExpression : IExpression
    {
        MemberInfo Declaration { get; }
    }

    public interface IMethodCallExpression : IExpression
    {
        MethodBase Method { get; }

        /// <summary>
        /// When this is null, the visitor's null case skips it and the formatter writes only
        /// Name(args).
        /// </summary>
        IExpression Instance { get; }

        IList<IExpression> Arguments { get; }

        bool IsVirtual { get; }

        bool IsTail { get; }

        Type ConstrainedType { get; }
    }

    public interface IMethodPointerExpression : IExpression
    {
        MethodBase Method { get; }

        IExpression Instance { get; }
    }

    public interface INewObjectExpression : IExpression
    {
        ConstructorInfo Constructor { get; }

        IList<IExpression> Arguments { get; }
    }

    public interface INewArrayExpression : IExpression
    {
        Type ElementType { get; }

        IExpression Length { get; }
    }

    public interface ICopyBufferExpression : IExpression
    {
        IExpression Source { get; }

        IExpression Destination { get; }

        IExpression Length { get; }

        bool IsVolatile { get; }

        AddressAlignment Alignment { get; }
    }

    public interface IInitBufferExpression : IExpression
    {
        IExpression Buffer { get; }

        IExpression Length { get; }

        bool IsVolatile { get; }

        AddressAlignment Alignment { get; }
    }
}
