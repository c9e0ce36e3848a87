/*
 * A straight-line run of statements in the syntax tree, optionally tied to an InstructionSequence
 * that supplies its label. It keeps its statements as a doubly linked list of StatementExpression
 * nodes, plus sibling links to neighbouring sequences. It also keeps singly linked predecessor and
 * successor lists with their counts, and at most one recorded value per local variable. The
 * constructor that takes only a method body leaves parent and source unset until Initialize is
 * called. Analyzed, InputStack and NextSequence are stored here for whichever code walks the
 * control flow.
 */
#region

using System;
using System.Collections.Generic;
using PostSharp.Collections;
using PostSharp.Reflection;
using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.Collections;

#endregion

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class SyntaxInstructionSequence : Expression, ISequenceExpression
    {
        private IMethodBodyElement parent;
        private SimpleLinkedListNode<SyntaxInstructionSequence> predecessors, successors;
        private int predecessorsCount, successorsCount;
        private InstructionSequence instructionSequence;

        private SimpleLinkedListNode<LocalVariableAssignment> assignments;

        public StatementExpression FirstInstruction { get; private set; }

        public StatementExpression LastInstruction { get; private set; }

        public SyntaxInstructionSequence PreviousSiblingInstructionSequence { get; internal set; }

        public SyntaxInstructionSequence NextSiblingInstructionSequence { get; internal set; }


        /// <summary>
        /// The source sequence's start and end offsets go to the base constructor; without a
        /// source, both are passed as null.
        /// </summary>
        internal SyntaxInstructionSequence(SyntaxMethodBody methodBody, IMethodBodyElement parent,
            InstructionSequence instructionSequence = null)
            : base(methodBody, instructionSequence?.StartOffset, instructionSequence?.EndOffset)
        {
            this.instructionSequence = instructionSequence;
            this.parent = parent;
        }

        /// <summary>
        /// Creates a sequence with no parent and no source; Initialize supplies both later.
        /// </summary>
        internal SyntaxInstructionSequence(SyntaxMethodBody methodBody)
            : base(methodBody)
        {
        }

        /// <summary>
        /// Overwrites any parent and source set earlier; statements and links already added are
        /// left in place.
        /// </summary>
        internal void Initialize(IMethodBodyElement parent, InstructionSequence instructionSequence)
        {
            this.instructionSequence = instructionSequence;
            this.parent = parent;
        }

        /// <summary>
        /// Each expression is wrapped in a new StatementExpression, so statement order is the order
        /// of the calls.
        /// </summary>
        internal void AppendExpression(Expression expression)
        {
            this.AppendExpression(new StatementExpression(this.ParentMethodBody, expression));
        }

        /// <summary>
        /// Tail append: the first statement becomes both ends, and each later one links to the old
        /// tail. For example, appending a, b and c gives First = a, Last = c, b.Previous = a and
        /// b.Next = c.
        /// </summary>
        private void AppendExpression(StatementExpression instruction)
        {
            if (this.FirstInstruction == null)
            {
                this.FirstInstruction = instruction;
                this.LastInstruction = instruction;
            }
            else
            {
                instruction.PreviousSibling = this.LastInstruction;
                this.LastInstruction.NextSibling = instruction;
                this.LastInstruction = instruction;
            }
        }


        ILinkedListNode<IExpression> IReadOnlyLinkedList<IExpression>.First => this.FirstInstruction;

        ILinkedListNode<IExpression> IReadOnlyLinkedList<IExpression>.Last => this.LastInstruction;

        bool IReadOnlyLinkedList<IExpression>.IsEmpty => this.FirstInstruction == null;

        internal bool Analyzed { get; set; }

        internal StackVariable[] InputStack { get; set; }

        public InstructionSequence NextSequence { get; internal set; }

        public int PredecessorsCount => this.predecessorsCount;

        public int SuccessorsCount => this.successorsCount;

        /// <summary>
        /// The count is kept separately, so PredecessorsCount needs no walk of the list. Nothing
        /// detects duplicates, so adding the same predecessor twice counts it twice; AddSuccessor
        /// works the same way.
        /// </summary>
        internal void AddPredecessor(SyntaxInstructionSequence predecessor)
        {
            SimpleLinkedListNode<SyntaxInstructionSequence>.Insert(ref this.predecessors, predecessor);
            this.predecessorsCount = this.PredecessorsCount + 1;
        }

        internal void AddSuccessor(SyntaxInstructionSequence successor)
        {
            SimpleLinkedListNode<SyntaxInstructionSequence>.Insert(ref this.successors, successor);
            this.successorsCount = this.SuccessorsCount + 1;
        }

        IMethodBody IMethodBodyElement.ParentMethodBody => this.ParentMethodBody;

        /// <summary>
        /// Both the public kind and the IMethodBodyElement kind report InstructionBlock rather than
        /// a kind specific to sequences.
        /// </summary>
        public override MethodBodyElementKind MethodBodyElementKind => MethodBodyElementKind.InstructionBlock;

        /// <summary>
        /// A sequence yields no value, so both the signature and the runtime return type are null.
        /// </summary>
        public override ITypeSignature ReturnType => null;

        IMethodBodyElement IMethodBodyElement.ParentElement => this.parent;

        MethodBodyElementKind IMethodBodyElement.MethodBodyElementKind => MethodBodyElementKind.InstructionBlock;

        Type IExpression.ReturnType => null;

        IBlockExpression ILinkedListNode<IBlockExpression>.Value => this;

        ILinkedListNode<IBlockExpression> ILinkedListNode<IBlockExpression>.Previous => this.PreviousSiblingInstructionSequence;

        ILinkedListNode<IBlockExpression> ILinkedListNode<IBlockExpression>.Next => this.NextSiblingInstructionSequence;

        /// <summary>
        /// The label comes from the source sequence, or is null when there is no source.
        /// </summary>
        string IBlockExpression.Label => ((IBlockExpression) this.instructionSequence)?.Label;

        ExceptionHandlerKind IBlockExpression.ExceptionHandlerKind => ExceptionHandlerKind.Block;

        IExceptionHandler IBlockExpression.ParentExceptionHandler => null;

        IReadOnlyLinkedList<IExpression> IBlockExpression.Items => this;
        /// <summary>
        /// A sequence holds no exception handlers or local variables of its own, so shared empty
        /// instances are returned.
        /// </summary>
        IReadOnlyLinkedList<IExceptionHandler> IBlockExpression.ExceptionHandlers => EmptyListedLink<IExceptionHandler>.Instance;

        IList<ILocalVariable> IBlockExpression.LocalVariables => EmptyArray<ILocalVariable>.GetInstance();

        /// <summary>
        /// At most one assignment per local variable is kept. A second call for the same variable
        /// replaces the stored assignment in place, so x = 1 followed by x = 2 leaves only x = 2. A
        /// variable not yet recorded is added through SimpleLinkedListNode.Insert.
        /// </summary>
        internal void AddAssignment(ILocalVariable localVariable, IExpression value)
        {
            LocalVariableAssignment LocalVariableAssignment = new LocalVariableAssignment(localVariable, value);

            var node = this.FindAssignmentNode(localVariable);
            if (node != null)
            {
                node.Value = LocalVariableAssignment;
            }
            else
            {
                SimpleLinkedListNode<LocalVariableAssignment>.Insert(ref this.assignments, LocalVariableAssignment);
            }
        }

        /// <summary>
        /// A linear search that compares variables by reference and returns the first matching
        /// node, or null when none matches.
        /// </summary>
        private SimpleLinkedListNode<LocalVariableAssignment> FindAssignmentNode(ILocalVariable localVariable)
        {
            SimpleLinkedListNode<LocalVariableAssignment> node = this.assignments;

            while (node != null)
            {
                if (node.Value.LocalVariable == localVariable)
                {
                    return node;
                }

                node = node.Next;
            }

            return null;
        }

        /// <summary>
        /// Returns null both when the variable has no recorded assignment and when the recorded
        /// value is itself null.
        /// </summary>
        internal IExpression GetAssignedValue(ILocalVariable localVariable)
        {
            var node = this.FindAssignmentNode(localVariable);
            if (node != null)
            {
                return node.Value.Expression;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Each access wraps the current list head in a new ReadOnlySinglyLinkedList; Successors
        /// and LocalVariableAssignments work the same way.
        /// </summary>
        public ReadOnlySinglyLinkedList<ISequenceExpression> Predecessors => new ReadOnlySinglyLinkedList<ISequenceExpression>(this.predecessors);

        public ReadOnlySinglyLinkedList<ISequenceExpression> Successors => new ReadOnlySinglyLinkedList<ISequenceExpression>(this.successors);

        public ReadOnlySinglyLinkedList<LocalVariableAssignment> LocalVariableAssignments => new ReadOnlySinglyLinkedList<LocalVariableAssignment>(this.assignments);
    }
}
