/*
 * Exposes the instruction-level model through the runtime method-body interfaces by explicit
 * implementations that forward to each class's own members. The parent chain goes from a sequence
 * to its block, from a block to its parent block or, at the root, to the method body, and from the
 * body to null. Runtime types and methods are resolved with no generic arguments and default
 * binding. A block lists its child blocks as items when it has any, and its sequences otherwise.
 * Sequences expose no items, handlers or locals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Collections;
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel
{
    // The method body at the level of instructions (MethodBodyAbstractionLevel.Instructions), as the runtime's
    // PostSharp.Reflection.MethodBody interfaces see it: blocks hold child blocks or sequences; a sequence holds no
    // expression (its instructions are read with an InstructionReader).

    public sealed partial class MethodBodyDeclaration : IMethodBody, IMethodBodyElement
    {
        /// <summary>
        /// The method is resolved again on each call, with no generic type or method arguments.
        /// </summary>
        MethodBase IMethodBody.Method => this.Method.GetSystemMethod( null, null, BindingOptions.Default );

        IBlockExpression IMethodBody.RootBlock => this.RootInstructionBlock;

        IMethodBody IMethodBodyElement.ParentMethodBody => this;

        IMethodBodyElement IMethodBodyElement.ParentElement => null;

        MethodBodyElementKind IMethodBodyElement.MethodBodyElementKind => MethodBodyElementKind.MethodBody;
    }

    public sealed partial class InstructionBlock : IBlockExpression, IReadOnlyLinkedList<IExceptionHandler>
    {
        /// <summary>
        /// Role of the block in exception handling: <see cref="PostSharp.Reflection.MethodBody.ExceptionHandlerKind.Filter"/> for the
        /// filter block of a clause, <see cref="PostSharp.Reflection.MethodBody.ExceptionHandlerKind.Finally"/> for the handler of a
        /// <c>finally</c>, <see cref="PostSharp.Reflection.MethodBody.ExceptionHandlerKind.Catch"/> for the handler of any other clause,
        /// else <see cref="PostSharp.Reflection.MethodBody.ExceptionHandlerKind.Block"/>.
        /// </summary>
        public ExceptionHandlerKind ExceptionHandlerKind
        {
            get
            {
                ExceptionHandler handler = this.ParentExceptionHandler;

                if ( handler == null )
                {
                    return ExceptionHandlerKind.Block;
                }

                // The filter test comes before the options test because the filter block and the
                // handler block of a filter clause share one handler; only the handler block falls
                // through and reports Catch.
                if ( handler.FilterBlock == this )
                {
                    return ExceptionHandlerKind.Filter;
                }

                // A fault handler also reports Catch here, since only Finally is singled out.
                return handler.Options == ExceptionHandlingClauseOptions.Finally ? ExceptionHandlerKind.Finally : ExceptionHandlerKind.Catch;
            }
        }

        IMethodBody IMethodBodyElement.ParentMethodBody => this.MethodBody;

        /// <summary>
        /// The root block has no parent block, so its parent element is the method body.
        /// </summary>
        IMethodBodyElement IMethodBodyElement.ParentElement => (IMethodBodyElement) this.ParentBlock ?? this.MethodBody;

        MethodBodyElementKind IMethodBodyElement.MethodBodyElementKind => MethodBodyElementKind.InstructionBlock;

        Type IExpression.ReturnType => null;

        IBlockExpression ILinkedListNode<IBlockExpression>.Value => this;

        ILinkedListNode<IBlockExpression> ILinkedListNode<IBlockExpression>.Previous => this.PreviousSiblingBlock;

        ILinkedListNode<IBlockExpression> ILinkedListNode<IBlockExpression>.Next => this.NextSiblingBlock;

        string IBlockExpression.Label => null;

        IExceptionHandler IBlockExpression.ParentExceptionHandler => this.ParentExceptionHandler;

        IReadOnlyLinkedList<IExpression> IBlockExpression.Items => this;

        IReadOnlyLinkedList<IExceptionHandler> IBlockExpression.ExceptionHandlers => this;

        /// <summary>
        /// A new list is built on each call, so changes to it do not reach the block's symbols.
        /// </summary>
        IList<ILocalVariable> IBlockExpression.LocalVariables => this.LocalVariableSymbols.Cast<ILocalVariable>().ToList();

        /// <summary>
        /// Child blocks take precedence: when a block has any child block, its sequences are not
        /// reached through this list.
        /// </summary>
        ILinkedListNode<IExpression> IReadOnlyLinkedList<IExpression>.First
            => (ILinkedListNode<IExpression>) this.FirstChildBlock ?? this.FirstInstructionSequence;

        ILinkedListNode<IExpression> IReadOnlyLinkedList<IExpression>.Last
            => (ILinkedListNode<IExpression>) this.LastChildBlock ?? this.LastInstructionSequence;

        /// <summary>
        /// Empty only when the block has neither child blocks nor sequences.
        /// </summary>
        bool IReadOnlyLinkedList<IExpression>.IsEmpty => this.FirstChildBlock == null && this.FirstInstructionSequence == null;

        ILinkedListNode<IExceptionHandler> IReadOnlyLinkedList<IExceptionHandler>.First => this.FirstExceptionHandler;

        ILinkedListNode<IExceptionHandler> IReadOnlyLinkedList<IExceptionHandler>.Last => this.LastExceptionHandler;

        bool IReadOnlyLinkedList<IExceptionHandler>.IsEmpty => this.FirstExceptionHandler == null;
    }

    public sealed partial class InstructionSequence : IBlockExpression
    {
        IMethodBody IMethodBodyElement.ParentMethodBody => this.MethodBody;

        IMethodBodyElement IMethodBodyElement.ParentElement => this.ParentInstructionBlock;

        /// <summary>
        /// A sequence reports the same element kind as a block.
        /// </summary>
        MethodBodyElementKind IMethodBodyElement.MethodBodyElementKind => MethodBodyElementKind.InstructionBlock;

        Type IExpression.ReturnType => null;

        IBlockExpression ILinkedListNode<IBlockExpression>.Value => this;

        ILinkedListNode<IBlockExpression> ILinkedListNode<IBlockExpression>.Previous => this.PreviousSiblingSequence;

        ILinkedListNode<IBlockExpression> ILinkedListNode<IBlockExpression>.Next => this.NextSiblingSequence;

        /// <summary>The label of the sequence as the IL text writer writes it.</summary>
        string IBlockExpression.Label => "l" + this.Token.ToString( "x4", System.Globalization.CultureInfo.InvariantCulture );

        /// <summary>
        /// A sequence never plays an exception-handling role of its own; roles belong to the blocks
        /// that contain it.
        /// </summary>
        ExceptionHandlerKind IBlockExpression.ExceptionHandlerKind => ExceptionHandlerKind.Block;

        IExceptionHandler IBlockExpression.ParentExceptionHandler => null;

        IReadOnlyLinkedList<IExpression> IBlockExpression.Items => this;

        IReadOnlyLinkedList<IExceptionHandler> IBlockExpression.ExceptionHandlers => EmptyListedLink<IExceptionHandler>.Instance;

        IList<ILocalVariable> IBlockExpression.LocalVariables => Array.Empty<ILocalVariable>();

        /// <summary>
        /// With no first or last node, the sequence is an empty list of items even though `Items`
        /// returns the sequence itself.
        /// </summary>
        ILinkedListNode<IExpression> IReadOnlyLinkedList<IExpression>.First => null;

        ILinkedListNode<IExpression> IReadOnlyLinkedList<IExpression>.Last => null;

        bool IReadOnlyLinkedList<IExpression>.IsEmpty => true;
    }

    public sealed partial class ExceptionHandler : IExceptionHandler
    {
        /// <summary>
        /// The kind is taken from the handler block, so a filter clause reports Catch, the kind of
        /// its handler block, and not Filter.
        /// </summary>
        ExceptionHandlerKind IExceptionHandler.ExceptionHandlerKind => this.HandlerBlock.ExceptionHandlerKind;

        /// <summary>
        /// Null for clauses without a catch type, such as finally, fault and filter.
        /// </summary>
        Type IExceptionHandler.ExceptionType => this.CatchType?.GetSystemType( null, null, BindingOptions.Default );

        IBlockExpression IExceptionHandler.TryBlock => this.TryBlock;

        IBlockExpression IExceptionHandler.HandlerBlock => this.HandlerBlock;

        IBlockExpression IExceptionHandler.FilterBlock => this.FilterBlock;

        /// <summary>
        /// Handler and filter variables are always null at this level.
        /// </summary>
        ILocalVariable IExceptionHandler.HandlerLocalVariable => null;

        ILocalVariable IExceptionHandler.FilterLocalVariable => null;

        IExceptionHandler ILinkedListNode<IExceptionHandler>.Value => this;

        ILinkedListNode<IExceptionHandler> ILinkedListNode<IExceptionHandler>.Previous => this.PreviousSiblingExceptionHandler;

        ILinkedListNode<IExceptionHandler> ILinkedListNode<IExceptionHandler>.Next => this.NextSiblingExceptionHandler;
    }

    public sealed partial class LocalVariableSymbol : ILocalVariable
    {
        IMethodBody IMethodBodyElement.ParentMethodBody => this.LocalVariable.MethodBody;

        IMethodBodyElement IMethodBodyElement.ParentElement => this.Parent;

        MethodBodyElementKind IMethodBodyElement.MethodBodyElementKind => MethodBodyElementKind.VariableReference;

        /// <summary>
        /// The local's type is resolved with no generic context.
        /// </summary>
        Type ILocalVariable.VariableType => this.LocalVariable.Type.GetSystemType( null, null, BindingOptions.Default );

        /// <summary>
        /// The slot is the local's ordinal in the body's local signature.
        /// </summary>
        int? ILocalVariable.Slot => this.LocalVariable.Ordinal;
    }
}
