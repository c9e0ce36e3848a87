/*
 * Translates an IL method body into a tree of statements and expressions by running the evaluation
 * stack symbolically. Initialize first builds the block and sequence skeleton. It then drains a
 * worklist of instruction sequences, starting from the body's first sequence and from handler and
 * filter entries. Each sequence is translated once, with the shared stack list reloaded from the
 * temporaries that carry values into it. Every instruction goes to InstructionTranslator, which
 * pushes and pops expression nodes on that list and appends statements to the current sequence,
 * while Initialize records predecessor and successor links and queues branch targets. Two visitors
 * then set parent links and connect conditional gotos, in that order.
 */
using System;
using System.Collections.Generic;
using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;

// The builder of the syntax tree: 100 declares the tree's classes (the expressions, sequences, blocks, handlers) and
// calls SyntaxMethodBody without declaring it; this is the 4.x line's builder (016) fitted to them.

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed partial class SyntaxMethodBody : IMethodBody, IMethodBodyElement
    {
        /// <summary>
        /// One translator instance serves every body; the handlers shown keep no fields of their
        /// own and receive the body, the current sequence and the argument expressions through the
        /// InstructionContext passed with each instruction.
        /// </summary>
        private static readonly InstructionTranslator InitializeStackVisitorInstance = new InstructionTranslator();

        /// <summary>
        /// The symbolic evaluation stack: each entry is the expression that computes the value the
        /// IL stack would hold in that slot, with the top at the end of the list. Initialize clears
        /// and reloads it at the start of each sequence, and the translator's handlers push, pop
        /// and spill it while the sequence is read.
        /// </summary>
        private readonly List<Expression> stack = new List<Expression>();
        /// <summary>
        /// Worklist of sequences still to translate, seeded with the body's first sequence and with
        /// the first sequence of each handler or filter block. A sequence can be queued more than
        /// once; the Analyzed check in Initialize skips the repeats.
        /// </summary>
        private readonly Queue<InstructionSequence> waitingForProcessingInstructionSequences = new Queue<InstructionSequence>();
        /// <summary>
        /// Indexed by InstructionSequence.Token and sized in Initialize from the body's sequence
        /// count. Entries are created on demand by GetSyntaxSequence, so the skeleton walk and the
        /// translation share one object per sequence.
        /// </summary>
        private SyntaxInstructionSequence[] syntaxInstructionSequences;
        /// <summary>
        /// Indexed by InstructionBlock.Token; BlockBuildingVisitor.EnterInstructionBlock fills each
        /// entry, and RootBlock and EnterExceptionHandler read them back.
        /// </summary>
        private SyntaxInstructionBlock[] syntaxInstructionBlocks;
        /// <summary>
        /// Every temporary made by CreateVariable, in creation order; its Count gives the number
        /// used in the next temporary's name.
        /// </summary>
        private readonly List<StackVariable> stackVariables = new List<StackVariable>();
        private readonly MethodBodyDeclaration methodBody;
        /// <summary>
        /// Set in Initialize. GetLocalVariableSymbol asks it for the symbol in scope, so it must be
        /// positioned on the sequence being translated.
        /// </summary>
        private InstructionReader reader;
        /// <summary>
        /// Keyed by local ordinal, so a local with no scoped symbol maps to the same symbol object
        /// every time it is met.
        /// </summary>
        private readonly Dictionary<int, LocalVariableSymbol> namelessLocalVariableSymbols = new Dictionary<int, LocalVariableSymbol>();
#pragma warning disable 169

        /// <summary>
        /// Null until Initialize runs. The translator reads module.Cache for every intrinsic type,
        /// so no instruction may be translated before Initialize sets it.
        /// </summary>
        private ModuleDeclaration module; //copy from method

        // ReSharper disable once InconsistentNaming
        private ConstantExpression nullExpression;
        // ReSharper disable once InconsistentNaming
        private ITypeSignature booleanType;

        private readonly MethodDefDeclaration method;
        private GenericMap genericMap;
        private IntrinsicTypeSignature voidType;

#pragma warning restore 169

        /// <summary>
        /// Only stores the method and its body, and rejects a method without a body with
        /// InvalidOperationException. The module, generic map, cached types and the tree itself are
        /// built later by Initialize.
        /// </summary>
        internal SyntaxMethodBody(MethodDefDeclaration method)
        {
            this.method = method;
            this.methodBody = method.MethodBody;
            if (this.methodBody == null)
                throw new InvalidOperationException();
        }

        /// <summary>
        /// Resolved on the first read through EnsureReflection and cached afterwards.
        /// </summary>
        public global::System.Reflection.MethodBase SystemMethod
        {
            get
            {
                this.EnsureReflection();
                return this.systemMethod;
            }
        }

        private global::System.Reflection.MethodBase systemMethod;
        private Type[] systemMethodGenericArgument;
        private Type[] systemDeclaringTypeGenericArguments;


        /// <summary>
        /// Resolves the reflection method once, on the first call while systemMethod is null. It
        /// fills the generic-argument arrays only when the method or its declaring type is generic;
        /// otherwise they stay null, which GenericMethodArguments and GenericTypeArguments then
        /// return.
        /// </summary>
        private void EnsureReflection()
        {
            if (this.systemMethod == null)
            {
                this.systemMethod = this.method.GetSystemMethod(null, null, BindingOptions.Default);
                if (this.systemMethod.IsGenericMethod)
                    this.systemMethodGenericArgument = this.systemMethod.GetGenericArguments();
                if (this.systemMethod.DeclaringType != null && this.systemMethod.DeclaringType.IsGenericType)
                    this.systemDeclaringTypeGenericArguments = this.systemMethod.DeclaringType.GetGenericArguments();
            }
        }

        /// <summary>
        /// Null when the declaring type is missing or not generic.
        /// </summary>
        public Type[] GenericTypeArguments
        {
            get
            {
                this.EnsureReflection();
                return this.systemDeclaringTypeGenericArguments;
            }
        }

        /// <summary>
        /// Null when the method itself is not generic.
        /// </summary>
        public Type[] GenericMethodArguments
        {
            get
            {
                this.EnsureReflection();
                return this.systemMethodGenericArgument;
            }
        }

        /// <summary>
        /// Null until Initialize has run; Initialize resolves it with
        /// ResolveGenericParameterDefinitions.
        /// </summary>
        public GenericMap GenericMap
        {
            get
            {
                return this.genericMap;
            }
        }

        public MethodDefDeclaration Method
        {
            get
            {
                return this.method;
            }
        }

        public ModuleDeclaration Module
        {
            get
            {
                return this.module;
            }
        }

        /// <summary>
        /// Null until Initialize sets it from the module's intrinsic cache.
        /// </summary>
        public IntrinsicTypeSignature VoidType
        {
            get
            {
                return this.voidType;
            }
        }

        /// <summary>
        /// Spills stack entries into temporaries so that a statement appended next cannot appear to
        /// run before them. Each entry whose CanReorder is false gets a new temporary; with all
        /// set, so does every entry that is not already a stack-variable reference. The assignment
        /// "__s_n = entry" is appended and recorded with AddAssignment. The slot is then replaced
        /// by a reference to the temporary, which still carries the spilled expression. Example:
        /// with [f(), g()] on the stack, stloc.0 pops g(); if f() cannot be reordered it is spilled
        /// first, giving "__s_1 = f(); loc0 = g();" with __s_1 left on the stack.
        /// </summary>
        private void MakeExpressionUnreorderable(SyntaxInstructionSequence instructionSequence, bool all = false)
        {
            for (int i = 0; i < this.stack.Count; i++)
            {
                Expression expression = this.stack[i];

                if (!expression.CanReorder || (all && !(expression is StackVariableExpression)))
                {
                    StackVariable variable = this.CreateVariable(expression.ReturnType);
                    Expression variableExpression = new StackVariableExpression(this, variable, null);
                    instructionSequence.AppendExpression(new BinaryExpression(this, MethodBodyElementKind.Assign, this.module.Cache.GetIntrinsic(IntrinsicType.Void), variableExpression, expression));
                    instructionSequence.AddAssignment(variable, expression);
                    this.stack[i] = new StackVariableExpression(this, variable, expression);
                }
            }
        }

        /// <summary>
        /// The symbol of a local variable where the instruction stands; a variable that no scope names gets one nameless
        /// symbol for the whole body, so that all its uses are the same variable.
        /// </summary>
        private LocalVariableSymbol GetLocalVariableSymbol(int ordinal)
        {
            // A symbol from the reader's scope at the current position always wins, even for an
            // ordinal already cached as nameless.
            LocalVariableSymbol symbol = this.reader.GetLocalVariableSymbol(ordinal);

            if (symbol == null && !this.namelessLocalVariableSymbols.TryGetValue(ordinal, out symbol))
            {
                // Requested once per ordinal with true and kept in the cache, so later lookups of
                // this ordinal outside any scope return this same object.
                symbol = this.reader.GetLocalVariableSymbol(ordinal, true);
                this.namelessLocalVariableSymbols.Add(ordinal, symbol);
            }

            return symbol;
        }

        /// <summary>
        /// Names run __s_1, __s_2 and so on in creation order, with one counter per body, so each
        /// temporary's name is unique within it.
        /// </summary>
        private StackVariable CreateVariable(ITypeSignature type)
        {
            StackVariable stackVariable = new StackVariable(type, this, $"__s_{this.stackVariables.Count + 1}");
            this.stackVariables.Add(stackVariable);
            return stackVariable;
        }

        /// <summary>
        /// Returns the temporaries that carry the stack into a sequence. The first call for a
        /// sequence made with a non-empty stack fixes them: one new temporary per slot, typed as
        /// the slot's expression. Later calls must find the same depth or get
        /// AssertionFailedException. With an empty stack and no InputStack yet, the result is null.
        /// Example: two jumps to S with depth 2 both get [__s_5, __s_6]; a third jump with depth 1
        /// fails.
        /// </summary>
        private StackVariable[] GetStackVariables(InstructionSequence sequence)
        {
            SyntaxInstructionSequence syntaxSequence = this.GetSyntaxSequence(sequence);

            if (syntaxSequence.InputStack != null)
            {
                if (syntaxSequence.InputStack.Length != this.stack.Count)
                    throw new AssertionFailedException();

                return syntaxSequence.InputStack;
            }

            int stackSize = this.stack.Count;

            if (stackSize > 0)
            {
                syntaxSequence.InputStack = new StackVariable[stackSize];

                for (int i = 0; i < stackSize; i++)
                {
                    syntaxSequence.InputStack[i] = this.CreateVariable(this.stack[i].ReturnType);
                }
            }

            return syntaxSequence.InputStack;
        }

        /// <summary>
        /// Appends to syntaxSequence one assignment per slot, bottom to top, "temp_i = stack[i]",
        /// into the target's input temporaries, so the target starts with those temporaries as its
        /// stack. The stack itself is not popped. With reorder set, each value is cloned:
        /// conditional branches and switch cases keep the stack for the path that falls through, so
        /// the copy placed in the branch must be a separate node.
        /// </summary>
        private void AssignStackVariables(InstructionSequence sequence, SyntaxInstructionSequence syntaxSequence, bool reorder = false)
        {
            StackVariable[] escapedInstructions = this.GetStackVariables(sequence);

            // A null or empty result means nothing is live across the jump, and nothing is
            // appended.
            if (escapedInstructions?.Length > 0)
            {
                for (int i = 0; i < escapedInstructions.Length; i++)
                {
                    Expression value = this.stack[i];

                    if (reorder)
                    {
                        value = value.Clone();
                    }

                    syntaxSequence.AppendExpression(new BinaryExpression(this, MethodBodyElementKind.Assign, this.module.Cache.GetIntrinsic(IntrinsicType.Void), new StackVariableExpression(this, escapedInstructions[i], null), value));
                }
            }
        }

        /// <summary>
        /// Builds the whole tree. It caches the module's intrinsic types, sizes the token-indexed
        /// arrays and builds the block skeleton, then translates sequences from the worklist until
        /// it is empty. Afterwards ElementStackVisitor sets parents. GotoLinkVisitor must run after
        /// it, because it finds a goto's sequence by walking ParentElement links that
        /// ElementStackVisitor fills in for expressions that had none.
        /// </summary>
        internal void Initialize()
        {
            this.module = this.method.Module;
            this.genericMap = this.method.GetGenericContext(GenericContextOptions.ResolveGenericParameterDefinitions);
            this.voidType = this.Module.Cache.GetIntrinsic(IntrinsicType.Void);

            this.booleanType = this.module.Cache.GetIntrinsic(IntrinsicType.Boolean);
            this.nullExpression = new ConstantExpression(this, this.module.Cache.GetIntrinsic(IntrinsicType.Object), null);


            // Sized from the body's counts because sequences and blocks are looked up by their
            // Token.
            this.syntaxInstructionSequences = new SyntaxInstructionSequence[this.methodBody.InstructionSequenceCount];
            this.syntaxInstructionBlocks = new SyntaxInstructionBlock[this.methodBody.InstructionBlockCount];

            InstructionSequence firstInstructionSequence = this.methodBody.RootInstructionBlock.FindFirstInstructionSequence();

            // The entry sequence is queued first, so translation starts at the method's entry.
            this.waitingForProcessingInstructionSequences.Enqueue(firstInstructionSequence);

            // Create syntax instruction blocks and sequences.
            this.BuildBlocks();


            // Initialize parameters.

            Expression[] parameters = new Expression[this.method.Parameters.Count + 1];

            // Slot 0 holds the this expression for an instance method and stays null for a static
            // one; parameter i sits in slot i + 1. GetArgument shifts static indexes by one to
            // skip slot 0, so in a static method ldarg.0 reads slot 1, the first parameter.
            if (!this.method.IsStatic)
            {
                // For a value type, this is a managed pointer to the declaring type rather than
                // the type itself.
                ITypeSignature thisPointerType = this.method.DeclaringType.IsValueType() ? (ITypeSignature) new PointerTypeSignature(this.method.DeclaringType, true) : this.method.DeclaringType;
                parameters[0] = new ZeroaryExpression(this, MethodBodyElementKind.This, thisPointerType);
            }

            for (int i = 0; i < this.method.Parameters.Count; i++)
            {
                parameters[i + 1] = new ParameterExpression(this, this.method.Parameters[i]);
            }

            // Read syntax tree.
            InstructionReader reader = this.reader = this.methodBody.CreateInstructionReader();
            // A null predecessor marks the entry sequence as entered from outside the body.
            this.SetStackState(firstInstructionSequence);

            // Each pass takes one sequence. A sequence already Analyzed is skipped, so each is
            // translated once, with the stack shape fixed by the first path that set its
            // InputStack.
            while (this.waitingForProcessingInstructionSequences.Count > 0)
            {
                InstructionSequence instructionSequence = this.waitingForProcessingInstructionSequences.Dequeue();
                SyntaxInstructionSequence syntaxSequence = this.GetSyntaxSequence(instructionSequence);

                if (!syntaxSequence.Analyzed)
                {
                    syntaxSequence.Analyzed = true;

                    // Clear stack.
                    this.stack.Clear();

                    // The stack is rebuilt from the input temporaries that the predecessors
                    // assigned; a sequence with no InputStack starts empty.
                    if (syntaxSequence.InputStack != null)
                    {
                        foreach (StackVariable v in syntaxSequence.InputStack)
                        {
                            this.stack.Add(new StackVariableExpression(this, v, null));
                        }
                    }

                    // Read the sequence content.
                    InstructionContext context = new InstructionContext(this, syntaxSequence, parameters);
                    // The reader is positioned on the sequence's block and then on the sequence
                    // before its instructions are read; local-symbol lookups during translation
                    // use this position.
                    reader.JumpToInstructionBlock(instructionSequence.ParentInstructionBlock);
                    reader.EnterInstructionSequence(instructionSequence);
                    // branching turns true at the first flow-changing instruction, after which no
                    // further instruction may follow in this sequence. continueNextSequence tells
                    // whether control may also fall into the next sequence.
                    bool branching = false;
                    bool continueNextSequence = true;

                    while (reader.ReadInstruction())
                    {
                        if (branching)
                            throw new AssertionFailedException($"Instruction not expected after branching instruction.");

                        // Set stack expressions for instructions to use
                        InitializeStackVisitorInstance.Execute(reader.CurrentInstruction, context);
                        // This runs after the handler has translated the instruction, so for br
                        // and leave the stack has already been assigned to the target's
                        // temporaries and cleared.
                        OpCodeInfo opCodeInfo = reader.CurrentInstruction.OpCodeInfo;

                        switch (opCodeInfo.FlowControl)
                        {
                            // Unconditional branch: link to the target and queue it. Fall-through
                            // stops, except for endfinally, which lets the next sequence follow as
                            // well.
                            case global::System.Reflection.Emit.FlowControl.Branch:
                                // Set stack state for next instruction.
                                this.SetStackState(instructionSequence, reader.CurrentInstruction.BranchTargetOperand);
                                this.IncludeSequenceToProcess(reader.CurrentInstruction.BranchTargetOperand);
                                branching = true;

                                if (reader.CurrentInstruction.OpCodeNumber != OpCodeNumber.Endfinally)
                                    continueNextSequence = false;

                                break;

                            // A switch links and queues every target here. Other conditional
                            // branches only queue the target; their link from the condition to the
                            // target is made later by GotoLinkVisitor through the branch sequence.
                            // In both cases fall-through stays possible.
                            case global::System.Reflection.Emit.FlowControl.Cond_Branch:
                                // Set stack state for next instruction.
                                if (reader.CurrentInstruction.OpCodeNumber == OpCodeNumber.Switch)
                                {
                                    for (int i = 0; i < reader.CurrentInstruction.GetSwitchTargetsOperand().Length; i++)
                                    {
                                        this.SetStackState(instructionSequence, reader.CurrentInstruction.GetSwitchTargetsOperand()[i]);
                                        this.IncludeSequenceToProcess(reader.CurrentInstruction.GetSwitchTargetsOperand()[i]);
                                    }
                                }
                                else
                                {
                                    this.IncludeSequenceToProcess(reader.CurrentInstruction.BranchTargetOperand);
                                }
                                branching = true;

                                break;

                            // A null successor marks an exit from the method.
                            case global::System.Reflection.Emit.FlowControl.Return:
                                syntaxSequence.AddSuccessor(null);
                                branching = true;
                                continueNextSequence = false;
                                break;

                            // throw and rethrow end the sequence with no successor and no
                            // fall-through.
                            case global::System.Reflection.Emit.FlowControl.Throw:
                                branching = true;
                                continueNextSequence = false;
                                break;
                        }
                    }

                    // Fall-through goes to NextDeepSequence. The live stack is first assigned to
                    // that sequence's input temporaries at the end of this one; then the two are
                    // linked and the next one is queued. Example: with [f()] left on the stack,
                    // this sequence ends with "__s_3 = f()" and the next starts with [__s_3].
                    if (continueNextSequence)
                    {
                        InstructionSequence nextInstructionSequence = instructionSequence.NextDeepSequence;

                        if (nextInstructionSequence != null)
                        {
                            syntaxSequence.NextSequence = nextInstructionSequence;
                            this.AssignStackVariables(nextInstructionSequence, syntaxSequence);
                            this.SetStackState(instructionSequence, nextInstructionSequence);
                            this.IncludeSequenceToProcess(nextInstructionSequence);
                        }
                    }
                }
            }

            // Set children.
            new ElementStackVisitor().VisitMethodBody(this);

            // Set goto target.
            new GotoLinkVisitor(this).VisitMethodBody(this);
        }

        /// <summary>
        /// The top of the stack is the last list element.
        /// </summary>
        private void Push(Expression expression)
        {
            this.stack.Add(expression);
        }

        /// <summary>
        /// An empty stack throws InvalidOperationException, so a handler that pops more operands
        /// than the translated code pushed fails here.
        /// </summary>
        private Expression Pop()
        {
            if (this.stack.Count == 0)
                throw new InvalidOperationException("Stack underflow.");

            Expression expression;
            expression = this.stack[this.stack.Count - 1];
            this.stack.RemoveAt(this.stack.Count - 1);
            return expression;
        }

        /// <summary>
        /// Records a null predecessor: the sequence is entered from outside, as the method entry, a
        /// handler or a filter is.
        /// </summary>
        private void SetStackState(InstructionSequence sequence)
        {
            this.GetSyntaxSequence(sequence).AddPredecessor(null);
        }

        /// <summary>
        /// Creates the object on the first request for a token and returns that same object
        /// afterwards. A sequence first met as a branch target or handler entry is therefore the
        /// one the skeleton walk later initializes.
        /// </summary>
        private SyntaxInstructionSequence GetSyntaxSequence(InstructionSequence sequence)
        {
            SyntaxInstructionSequence result = this.syntaxInstructionSequences[sequence.Token];

            if (result == null)
            {
                result = new SyntaxInstructionSequence(this);
                this.syntaxInstructionSequences[sequence.Token] = result;
            }

            return result;
        }

        /// <summary>
        /// Links both ways: next becomes a successor of sequence, and sequence a predecessor of
        /// next.
        /// </summary>
        private void SetStackState(InstructionSequence sequence, InstructionSequence nextSequence)
        {
            SyntaxInstructionSequence syntaxSequence = this.GetSyntaxSequence(sequence);
            SyntaxInstructionSequence syntaxNextSequence = this.GetSyntaxSequence(nextSequence);

            syntaxSequence.AddSuccessor(syntaxNextSequence);
            syntaxNextSequence.AddPredecessor(syntaxSequence);
        }

        /// <summary>
        /// Only unanalyzed sequences are queued. A sequence already waiting may be queued again,
        /// which the Analyzed check in Initialize absorbs.
        /// </summary>
        private void IncludeSequenceToProcess(InstructionSequence sequence)
        {
            SyntaxInstructionSequence syntaxSequence = this.GetSyntaxSequence(sequence);

            if (!syntaxSequence.Analyzed)
            {
                this.waitingForProcessingInstructionSequences.Enqueue(sequence);
            }
        }

        global::System.Reflection.MethodBase IMethodBody.Method
        {
            get
            {
                return this.SystemMethod;
            }
        }

        /// <summary>
        /// The block registered for the root token; null until the skeleton has been built.
        /// </summary>
        IBlockExpression IMethodBody.RootBlock
        {
            get
            {
                return this.syntaxInstructionBlocks[this.methodBody.RootInstructionBlock.Token];
            }
        }

        /// <summary>
        /// The body is its own parent body and, below, has no parent element.
        /// </summary>
        IMethodBody IMethodBodyElement.ParentMethodBody
        {
            get
            {
                return this;
            }
        }

        IMethodBodyElement IMethodBodyElement.ParentElement
        {
            get
            {
                return null;
            }
        }

        MethodBodyElementKind IMethodBodyElement.MethodBodyElementKind
        {
            get
            {
                return MethodBodyElementKind.MethodBody;
            }
        }

        /// <summary>
        /// Sets the parent of each expression to the element that holds it.
        /// </summary>
        private sealed class ElementStackVisitor : MethodBodyVisitor
        {
            /// <summary>
            /// Enclosing elements of the current walk, innermost on top; the walk starts with the
            /// body itself.
            /// </summary>
            private readonly Stack<IMethodBodyElement> parents = new Stack<IMethodBodyElement>();

            public override object VisitMethodBody(IMethodBody syntaxMethodBody)
            {
                this.parents.Push((IMethodBodyElement) syntaxMethodBody);
                base.VisitMethodBody(syntaxMethodBody);
                this.parents.Pop();
                return null;
            }

            public override object VisitSyntaxElement(IMethodBodyElement syntaxElement)
            {
                if (syntaxElement == null)
                {
                    return null;
                }

                // Only expressions without a parent get one; those given a parent when built keep
                // it. Non-expression elements are never reparented, only pushed.
                if (syntaxElement is Expression expression && expression.ParentElement == null)
                {
                    ((IMethodBodyElementInternal) expression).SetParent(this.parents.Peek());
                }

                // Pushed so that its children see it as their parent, and popped once they are
                // done.
                this.parents.Push(syntaxElement);
                base.VisitSyntaxElement(syntaxElement);
                this.parents.Pop();
                return null;
            }
        }

        /// <summary>
        /// Links a conditional branch (the sequence holding the goto of a conditional) with the sequence that holds the
        /// condition and with the target of the goto.
        /// </summary>
        private sealed class GotoLinkVisitor : MethodBodyVisitor
        {
            private readonly SyntaxMethodBody methodBody;

            public GotoLinkVisitor(SyntaxMethodBody methodBody)
            {
                this.methodBody = methodBody;
            }

            /// <summary>
            /// Only gotos whose sequence lies inside a ConditionalExpression are linked here, which
            /// are the ones built for conditional branches; gotos of unconditional branches and
            /// switch cases were linked while translating. The links run from the sequence holding
            /// the conditional to the branch sequence, and from there to the goto's target.
            /// </summary>
            public override object VisitGotoExpression(IGotoExpression gotoExpression)
            {
                SyntaxInstructionSequence parent = GetParentSyntaxInstructionSequence(gotoExpression);

                if (parent?.ParentElement is ConditionalExpression)
                {
                    // The sequence that holds the ConditionalExpression itself, found by walking
                    // up from it.
                    var syntaxConditionalExpression = GetParentSyntaxInstructionSequence((Expression)parent.ParentElement);
                    var target = this.methodBody.GetSyntaxSequence((InstructionSequence)gotoExpression.Target);

                    syntaxConditionalExpression.AddSuccessor(parent);
                    parent.AddPredecessor(syntaxConditionalExpression);

                    parent.AddSuccessor(target);
                    target.AddPredecessor(parent);
                }

                return base.VisitGotoExpression(gotoExpression);
            }

            /// <summary>
            /// Walks ParentElement links up to the nearest SyntaxInstructionSequence, and returns
            /// null if the walk leaves the expressions first; every element met on the way is cast
            /// to Expression.
            /// </summary>
            private static SyntaxInstructionSequence GetParentSyntaxInstructionSequence(IExpression element)
            {
                while (element != null && !(element is SyntaxInstructionSequence))
                {
                    element = ((Expression)element).ParentElement as IExpression;
                }

                return element as SyntaxInstructionSequence;
            }
        }
    }
}
