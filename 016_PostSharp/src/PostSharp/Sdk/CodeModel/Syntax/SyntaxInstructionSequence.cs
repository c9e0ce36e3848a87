/*
 * Models a straight-line run of statements in a method's syntax tree, together with the
 * control-flow edges to neighbouring sequences and a record of values assigned to local variables.
 * Statements are kept as a doubly linked chain of StatementExpression nodes, headed by
 * FirstInstruction and ended by LastInstruction, and grow only by appending at the tail. Sibling
 * links and NextSequence are set by internal callers. Predecessor and successor edges are added
 * one at a time, and each addition bumps a matching counter. A sequence built with the
 * single-argument constructor has no parent or underlying InstructionSequence until Initialize is
 * called.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using PostSharp.Reflection.Syntax;
using PostSharp.Collections;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents a syntax tree for a linear sequence of statements, with its predecessors, its successors
    /// and the values assigned to local variables in it.
    /// </summary>
    [SuppressMessage( "Microsoft.Naming", "CA1724" )]
    public sealed class SyntaxInstructionSequence : Expression, ISequenceExpression, IBlockExpression, IReadOnlyLinkedList<IExpression>, ILinkedListNode<IBlockExpression>
    {
        /// <summary>
        /// Returned as ISyntaxElement.ParentElement; assigned only by the first constructor or by
        /// Initialize.
        /// </summary>
        private ISyntaxElement parent;
        /// <summary>
        /// Heads of singly linked edge lists, passed by ref to Insert so the head can change; their
        /// lengths are tracked in the two counters below rather than by walking the lists.
        /// </summary>
        private SimpleLinkedListNode<SyntaxInstructionSequence> predecessors, successors;
        private int predecessorsCount;
        private int successorsCount;
        private InstructionSequence instructionSequence;
        /// <summary>
        /// Holds at most one node per local variable from SetLocalVariableExpression, because a
        /// second assignment to the same variable overwrites the existing node.
        /// </summary>
        private SimpleLinkedListNode<LocalVariableAssignment> localVariableAssignments;
        /// <summary>
        /// Both ends are null together when the sequence is empty and become non-null together on
        /// the first append.
        /// </summary>
        private StatementExpression firstInstruction;
        private StatementExpression lastInstruction;
        private SyntaxInstructionSequence previousSiblingInstructionSequence;
        private SyntaxInstructionSequence nextSiblingInstructionSequence;
        /// <summary>
        /// Internal scratch state with no meaning inside this class; it is reached only through
        /// GetIsFlagged and SetIsFlagged.
        /// </summary>
        private bool isFlagged;
        private StackVariable[] stackVariables;
        private InstructionSequence nextSequence;

        /// <summary>
        /// Gets first instruction in the sequence or null if this sequence is empty.
        /// </summary>
        public StatementExpression FirstInstruction
        {
            get { return this.firstInstruction; }
            private set { this.firstInstruction = value; }
        }

        /// <summary>
        /// Gets last instruction in the sequence or null if this sequence is empty.
        /// </summary>
        public StatementExpression LastInstruction
        {
            get { return this.lastInstruction; }
            private set { this.lastInstruction = value; }
        }

        /// <summary>
        /// Gets the previous instruction sequence or null if this element is the first in the list.
        /// </summary>
        public SyntaxInstructionSequence PreviousSiblingInstructionSequence
        {
            get { return this.previousSiblingInstructionSequence; }
            internal set { this.previousSiblingInstructionSequence = value; }
        }

        /// <summary>
        /// Gets the next instruction sequence or null if this element is the last in the list.
        /// </summary>
        public SyntaxInstructionSequence NextSiblingInstructionSequence
        {
            get { return this.nextSiblingInstructionSequence; }
            internal set { this.nextSiblingInstructionSequence = value; }
        }

        /// <summary>
        /// When instructionSequence is null, the IBlockExpression.Label of this sequence is null as
        /// well.
        /// </summary>
        internal SyntaxInstructionSequence(SyntaxMethodBody methodBody, ISyntaxElement parent, InstructionSequence instructionSequence = null)
            : base(methodBody)
        {
            this.instructionSequence = instructionSequence;
            this.parent = parent;
        }

        /// <summary>
        /// Leaves parent and instructionSequence null; Initialize must supply them before
        /// ParentElement or Label can give anything but null.
        /// </summary>
        internal SyntaxInstructionSequence(SyntaxMethodBody methodBody)
            : base(methodBody)
        {

        }

        internal void Initialize(ISyntaxElement parent, InstructionSequence instructionSequence)
        {
            this.instructionSequence = instructionSequence;
            this.parent = parent;
        }

        /// <summary>
        /// Wraps the expression in a new StatementExpression bound to the same method body, so each
        /// appended expression becomes one statement at the tail.
        /// </summary>
        internal void AppendExpression(Expression expression)
        {
            this.AppendStatement(new StatementExpression(this.GetMethodBody(), expression));
        }

        /// <summary>
        /// Appending A to an empty sequence makes A both first and last; appending B afterwards
        /// sets B.PreviousSibling to A, A.NextSibling to B and LastInstruction to B.
        /// </summary>
        private void AppendStatement(StatementExpression statement)
        {
            if (this.FirstInstruction == null)
            {
                this.FirstInstruction = statement;
                this.LastInstruction = statement;
            }
            else
            {
                // LastInstruction must be moved last, because the two lines before it still need
                // it to refer to the old tail.
                statement.PreviousSibling = this.LastInstruction;
                this.LastInstruction.NextSibling = statement;
                this.LastInstruction = statement;
            }
        }

        ILinkedListNode<IExpression> IReadOnlyLinkedList<IExpression>.First => this.FirstInstruction;

        ILinkedListNode<IExpression> IReadOnlyLinkedList<IExpression>.Last => this.LastInstruction;

        bool IReadOnlyLinkedList<IExpression>.IsEmpty => this.FirstInstruction == null;

        [SpecialName]
        internal bool GetIsFlagged()
        {
            return this.isFlagged;
        }

        [SpecialName]
        internal void SetIsFlagged(bool value)
        {
            this.isFlagged = value;
        }

        [SpecialName]
        internal StackVariable[] GetStackVariables()
        {
            return this.stackVariables;
        }

        [SpecialName]
        internal void SetStackVariables(StackVariable[] value)
        {
            this.stackVariables = value;
        }

        /// <summary>
        /// Gets the next <see cref="InstructionSequence"/>.
        /// </summary>
        public InstructionSequence NextSequence
        {
            get { return this.nextSequence; }
            internal set { this.nextSequence = value; }
        }

        /// <summary>
        /// Gets the number of <see cref="Predecessors"/>.
        /// </summary>
        public int PredecessorsCount
        {
            get { return this.predecessorsCount; }
        }

        /// <summary>
        /// Gets the number of <see cref="Successors"/>.
        /// </summary>
        public int SuccessorsCount
        {
            get { return this.successorsCount; }
        }

        /// <summary>
        /// No duplicate check is made, so adding the same predecessor twice stores it twice and
        /// counts it twice.
        /// </summary>
        internal void AddPredecessor(SyntaxInstructionSequence predecessor)
        {
            SimpleLinkedListNode<SyntaxInstructionSequence>.Insert(ref this.predecessors, predecessor);
            this.predecessorsCount = this.PredecessorsCount + 1;
        }

        /// <summary>
        /// Like AddPredecessor, repeated calls with the same successor each add a node and increase
        /// SuccessorsCount.
        /// </summary>
        internal void AddSuccessor(SyntaxInstructionSequence successor)
        {
            SimpleLinkedListNode<SyntaxInstructionSequence>.Insert(ref this.successors, successor);
            this.successorsCount = this.SuccessorsCount + 1;
        }


        ISyntaxMethodBody ISyntaxElement.ParentMethodBody => this.GetMethodBody();

        /// <summary>
        /// Gets the kind of the syntax element.
        /// </summary>
        public override SyntaxElementKind SyntaxElementKind => SyntaxElementKind.SyntaxInstructionSequence;

        /// <summary>
        /// Gets the type of the value returned by the expression.
        /// </summary>
        public override ITypeSignature ReturnType => null;

        ISyntaxElement ISyntaxElement.ParentElement => this.parent;

        SyntaxElementKind ISyntaxElement.SyntaxElementKind => this.SyntaxElementKind;

        System.Type IExpression.ReturnType => null;

        IBlockExpression ILinkedListNode<IBlockExpression>.Value => this;

        ILinkedListNode<IBlockExpression> ILinkedListNode<IBlockExpression>.Previous => this.PreviousSiblingInstructionSequence;

        ILinkedListNode<IBlockExpression> ILinkedListNode<IBlockExpression>.Next => this.NextSiblingInstructionSequence;

        /// <summary>
        /// Delegates to the label of the underlying InstructionSequence through its
        /// IBlockExpression view.
        /// </summary>
        string IBlockExpression.Label => this.instructionSequence == null ? null : ((IBlockExpression) this.instructionSequence).Label;

        IReadOnlyLinkedList<IExpression> IBlockExpression.Items => this;

        /// <summary>
        /// A plain statement sequence carries no exception handlers or declared locals, so both
        /// views return shared empty instances.
        /// </summary>
        IReadOnlyLinkedList<ISyntaxExceptionHandler> IBlockExpression.ExceptionHandlers => EmptyLinkedList<ISyntaxExceptionHandler>.Instance;

        IList<ISyntaxLocalVariable> IBlockExpression.LocalVariables => EmptyArray<ISyntaxLocalVariable>.GetInstance();

        /// <summary>
        /// Writing x twice, first with e1 and then with e2, leaves one node for x holding e2; a
        /// variable not yet present gets a new node through Insert.
        /// </summary>
        internal void SetLocalVariableExpression(ISyntaxLocalVariable localVariable, IExpression expression)
        {
            LocalVariableAssignment assignment = new LocalVariableAssignment(localVariable, expression);
            SimpleLinkedListNode<LocalVariableAssignment> node = GetAssignmentNode(localVariable);
            if (node != null)
            {
                node.Value = assignment;
            }
            else
            {
                SimpleLinkedListNode<LocalVariableAssignment>.Insert(ref this.localVariableAssignments, assignment);
            }
        }

        /// <summary>
        /// A linear scan that matches variables with == on an interface type, which is reference
        /// equality, so two distinct objects for the same variable count as different entries.
        /// </summary>
        private SimpleLinkedListNode<LocalVariableAssignment> GetAssignmentNode(ISyntaxLocalVariable localVariable)
        {
            for (SimpleLinkedListNode<LocalVariableAssignment> a = this.localVariableAssignments; a != null; a = a.Next)
            {
                if (a.Value.LocalVariable == localVariable)
                    return a;
            }

            return null;
        }


        /// <summary>
        /// Returns null both when the variable has no assignment in this sequence and when it was
        /// assigned a null expression.
        /// </summary>
        internal IExpression GetLocalVariableExpression(ISyntaxLocalVariable localVariable)
        {
            SimpleLinkedListNode<LocalVariableAssignment> node = this.GetAssignmentNode( localVariable );
            if (node != null)
            {
                return node.Value.Expression;
            }

            return null;
        }

        /// <summary>
        /// Gets the sequences that precede this sequence.
        /// </summary>
        public ReadOnlySinglyLinkedList<ISequenceExpression> Predecessors => new ReadOnlySinglyLinkedList<ISequenceExpression>(this.predecessors);

        /// <summary>
        /// Gets the sequences that follow this sequence.
        /// </summary>
        public ReadOnlySinglyLinkedList<ISequenceExpression> Successors => new ReadOnlySinglyLinkedList<ISequenceExpression>(this.successors);

        /// <summary>
        /// Gets the values assigned to local variables in this sequence.
        /// </summary>
        public ReadOnlySinglyLinkedList<LocalVariableAssignment> LocalVariableAssignments => new ReadOnlySinglyLinkedList<LocalVariableAssignment>(this.localVariableAssignments);
    }
}
