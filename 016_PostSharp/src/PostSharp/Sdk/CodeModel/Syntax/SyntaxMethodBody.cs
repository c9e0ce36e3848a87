#region Using

using PostSharp.Reflection.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Reflection;

#endregion

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed partial class SyntaxMethodBody : ISyntaxMethodBody, ISyntaxElement
    {
        private static readonly InstructionTranslator InitializeStackVisitorInstance = new InstructionTranslator();

        private readonly List<Expression> stack = new List<Expression>();
        private readonly Queue<InstructionSequence> waitingForProcessingInstructionSequences = new Queue<InstructionSequence>();
        private SyntaxInstructionSequence[] syntaxInstructionSequences;
        private SyntaxInstructionBlock[] syntaxInstructionBlocks;
        private readonly List<StackVariable> stackVariables = new List<StackVariable>();
        private readonly MethodBodyDeclaration methodBody;
#pragma warning disable 169

        private ModuleDeclaration module; //copy from method

        // ReSharper disable once InconsistentNaming
        private ConstantExpression nullExpression;
        // ReSharper disable once InconsistentNaming
        private ITypeSignature booleanType;

        private readonly MethodDefDeclaration method;
        private GenericMap genericMap;
        private IntrinsicTypeSignature voidType;

#pragma warning restore 169

        internal SyntaxMethodBody(MethodDefDeclaration method)
        {
            this.method = method;
            this.methodBody = method.MethodBody;
            if (this.methodBody == null)
                throw new InvalidOperationException();
        }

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


        private void EnsureReflection()
        {
            if (this.systemMethod == null)
            {
                this.systemMethod = this.method.GetSystemMethod(null, null);
                if (this.systemMethod.IsGenericMethod)
                    this.systemMethodGenericArgument = this.systemMethod.GetGenericArguments();
                if (this.systemMethod.DeclaringType != null && this.systemMethod.DeclaringType.IsGenericType)
                    this.systemDeclaringTypeGenericArguments = this.systemMethod.DeclaringType.GetGenericArguments();
            }
        }

        public Type[] GenericTypeArguments
        {
            get
            {
                this.EnsureReflection();
                return this.systemDeclaringTypeGenericArguments;
            }
        }

        public Type[] GenericMethodArguments
        {
            get
            {
                this.EnsureReflection();
                return this.systemMethodGenericArgument;
            }
        }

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

        public IntrinsicTypeSignature VoidType
        {
            get
            {
                return this.voidType;
            }
        }

        private void MakeExpressionUnreorderable(SyntaxInstructionSequence instructionSequence)
        {
            for (int i = 0; i < this.stack.Count; i++)
            {
                Expression expression = this.stack[i];

                if (!expression.CanReorder)
                {
                    StackVariable variable = this.CreateVariable(expression.ReturnType);
                    Expression variableExpression = new StackVariableExpression(this, variable);
                    instructionSequence.AppendExpression(new BinaryExpression(this, SyntaxElementKind.Assignment, this.module.Cache.GetIntrinsic(IntrinsicType.Void), variableExpression, expression));
                    instructionSequence.SetLocalVariableExpression(variable, expression);
                    this.stack[i] = new StackVariableExpression(this, variable, expression);
                }
            }
        }

        private StackVariable CreateVariable(ITypeSignature type)
        {
            StackVariable stackVariable = new StackVariable(type, this, $"__s_{this.stackVariables.Count + 1}");
            this.stackVariables.Add(stackVariable);
            return stackVariable;
        }

        private StackVariable[] GetStackVariables(InstructionSequence sequence)
        {
            SyntaxInstructionSequence syntaxSequence = this.GetSyntaxSequence(sequence);

            if (syntaxSequence.GetStackVariables() != null)
            {
                if (syntaxSequence.GetStackVariables().Length != this.stack.Count)
                    throw new AssertionFailedException();

                return syntaxSequence.GetStackVariables();
            }

            int stackSize = this.stack.Count;

            if (stackSize > 0)
            {
                syntaxSequence.SetStackVariables(new StackVariable[stackSize]);

                for (int i = 0; i < stackSize; i++)
                {
                    syntaxSequence.GetStackVariables()[i] = this.CreateVariable(this.stack[i].ReturnType);
                }
            }

            return syntaxSequence.GetStackVariables();
        }

        private void AssignStackVariables(InstructionSequence sequence, SyntaxInstructionSequence syntaxSequence, bool reorder = false)
        {
            StackVariable[] escapedInstructions = this.GetStackVariables(sequence);

            if (escapedInstructions?.Length > 0)
            {
                for (int i = 0; i < escapedInstructions.Length; i++)
                {
                    Expression value = this.stack[i];

                    if (reorder)
                    {
                        value = value.CloneForReorder();
                    }

                    syntaxSequence.AppendExpression(new BinaryExpression(this, SyntaxElementKind.Assignment, this.module.Cache.GetIntrinsic(IntrinsicType.Void), new StackVariableExpression(this, escapedInstructions[i]), value));
                }
            }
        }

        internal void Translate()
        {
            this.module = this.method.Module;
            this.genericMap = this.method.GetGenericContext(GenericContextOptions.ResolveGenericParameterDefinitions);
            this.voidType = this.Module.Cache.GetIntrinsic(IntrinsicType.Void);

            this.booleanType = this.module.Cache.GetIntrinsic(IntrinsicType.Boolean);
            this.nullExpression = new ConstantExpression(this, this.module.Cache.GetIntrinsic(IntrinsicType.Object), null);


            this.syntaxInstructionSequences = new SyntaxInstructionSequence[this.methodBody.InstructionSequenceCount];
            this.syntaxInstructionBlocks = new SyntaxInstructionBlock[this.methodBody.InstructionBlockCount];

            InstructionSequence firstInstructionSequence = this.methodBody.RootInstructionBlock.FindFirstInstructionSequence();

            this.waitingForProcessingInstructionSequences.Enqueue(firstInstructionSequence);

            // Create syntax instruction blocks and sequences.
            this.methodBody.Visit(new IMethodBodyVisitor[] { new BlockBuildingVisitor(this) }, MethodBodyVisitLevel.Sequence);


            // Initialize parameters.

            Expression[] parameters = new Expression[this.method.Parameters.Count + 1];

            if (!this.method.IsStatic)
            {
                ITypeSignature thisPointerType = this.method.DeclaringType.BelongsToClassification(TypeClassifications.ValueType) ? (ITypeSignature) new PointerTypeSignature(this.method.DeclaringType, true) : this.method.DeclaringType;
                parameters[0] = new ZeroaryExpression(this, SyntaxElementKind.This, thisPointerType);
            }

            for (int i = 0; i < this.method.Parameters.Count; i++)
            {
                parameters[i + 1] = new ParameterExpression(this, this.method.Parameters[i]);
            }

            // Read syntax tree.
            InstructionReader reader = new InstructionReader(this.methodBody, true);
            this.SetStackState(firstInstructionSequence);

            while (this.waitingForProcessingInstructionSequences.Count > 0)
            {
                InstructionSequence instructionSequence = this.waitingForProcessingInstructionSequences.Dequeue();
                SyntaxInstructionSequence syntaxSequence = this.GetSyntaxSequence(instructionSequence);

                if (!syntaxSequence.GetIsFlagged())
                {
                    syntaxSequence.SetIsFlagged(true);

                    // Clear stack.
                    this.stack.Clear();

                    if (syntaxSequence.GetStackVariables() != null)
                    {
                        foreach (StackVariable v in syntaxSequence.GetStackVariables())
                        {
                            this.stack.Add(new StackVariableExpression(this, v));
                        }
                    }

                    // Read the sequence content.
                    InstructionContext context = new InstructionContext(this, syntaxSequence, parameters);
                    reader.JumpToInstructionBlock(instructionSequence.ParentInstructionBlock);
                    reader.EnterInstructionSequence(instructionSequence);
                    bool branching = false;
                    bool continueNextSequence = true;

                    while (reader.ReadInstruction())
                    {
                        if (branching)
                            throw new AssertionFailedException($"Instruction not expected after branching instruction.");

                        // Set stack expressions for instructions to use
                        InitializeStackVisitorInstance.Dispatch(reader.CurrentInstruction, context);
                        OpCodeInfo opCodeInfo = reader.CurrentInstruction.OpCodeInfo;

                        switch (opCodeInfo.FlowControl)
                        {
                            case global::System.Reflection.Emit.FlowControl.Branch:
                                // Set stack state for next instruction.
                                this.SetStackState(instructionSequence, reader.CurrentInstruction.BranchTargetOperand);
                                this.IncludeSequenceToProcess(reader.CurrentInstruction.BranchTargetOperand);
                                branching = true;

                                if (reader.CurrentInstruction.OpCodeNumber != OpCodeNumber.Endfinally)
                                    continueNextSequence = false;

                                break;

                            case global::System.Reflection.Emit.FlowControl.Cond_Branch:
                                // Set stack state for next instruction.
                                if (reader.CurrentInstruction.OpCodeNumber == OpCodeNumber.Switch)
                                {
                                    for (int i = 0; i < reader.CurrentInstruction.SwitchOperandTargetCount; i++)
                                    {
                                        this.SetStackState(instructionSequence, reader.CurrentInstruction.GetSwitchOperandTarget(i));
                                        this.IncludeSequenceToProcess(reader.CurrentInstruction.GetSwitchOperandTarget(i));
                                    }
                                }
                                else
                                {
                                    this.IncludeSequenceToProcess(reader.CurrentInstruction.BranchTargetOperand);
                                }
                                branching = true;

                                break;

                            case global::System.Reflection.Emit.FlowControl.Return:
                                syntaxSequence.AddSuccessor(null);
                                branching = true;
                                continueNextSequence = false;
                                break;

                            case global::System.Reflection.Emit.FlowControl.Throw:
                                branching = true;
                                continueNextSequence = false;
                                break;
                        }
                    }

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

        private void Push(Expression expression)
        {
            this.stack.Add(expression);
        }

        private Expression Pop()
        {
            if (this.stack.Count == 0)
                throw new InvalidOperationException("Stack underflow.");

            Expression expression;
            expression = this.stack[this.stack.Count - 1];
            this.stack.RemoveAt(this.stack.Count - 1);
            return expression;
        }

        private void SetStackState(InstructionSequence sequence)
        {
            this.GetSyntaxSequence(sequence).AddPredecessor(null);
        }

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

        private void SetStackState(InstructionSequence sequence, InstructionSequence nextSequence)
        {
            SyntaxInstructionSequence syntaxSequence = this.GetSyntaxSequence(sequence);
            SyntaxInstructionSequence syntaxNextSequence = this.GetSyntaxSequence(nextSequence);

            syntaxSequence.AddSuccessor(syntaxNextSequence);
            syntaxNextSequence.AddPredecessor(syntaxSequence);
        }

        private void IncludeSequenceToProcess(InstructionSequence sequence)
        {
            SyntaxInstructionSequence syntaxSequence = this.GetSyntaxSequence(sequence);

            if (!syntaxSequence.GetIsFlagged())
            {
                this.waitingForProcessingInstructionSequences.Enqueue(sequence);
            }
        }

        global::System.Reflection.MethodBase ISyntaxMethodBody.Method
        {
            get
            {
                return this.SystemMethod;
            }
        }

        IBlockExpression ISyntaxMethodBody.RootBlock
        {
            get
            {
                return this.syntaxInstructionBlocks[this.methodBody.RootInstructionBlock.Token];
            }
        }

        ISyntaxMethodBody ISyntaxElement.ParentMethodBody
        {
            get
            {
                return this;
            }
        }

        ISyntaxElement ISyntaxElement.ParentElement
        {
            get
            {
                return null;
            }
        }

        SyntaxElementKind ISyntaxElement.SyntaxElementKind
        {
            get
            {
                return SyntaxElementKind.MethodBody;
            }
        }

        private sealed class ElementStackVisitor : SyntaxTreeVisitor
        {
            private readonly Stack<ISyntaxElement> parents = new Stack<ISyntaxElement>();

            public override object VisitMethodBody(ISyntaxMethodBody syntaxMethodBody)
            {
                this.parents.Push(syntaxMethodBody);
                base.VisitMethodBody(syntaxMethodBody);
                this.parents.Pop();
                return null;
            }

            public override object VisitSyntaxElement(ISyntaxElement syntaxElement)
            {
                IParentedElement impl = syntaxElement as IParentedElement;
                if (impl != null)
                {
                    impl.SetParentElement(this.parents.Peek());
                }
                this.parents.Push(syntaxElement);
                base.VisitSyntaxElement(syntaxElement);
                this.parents.Pop();
                return null;
            }
        }

        private sealed class GotoLinkVisitor : SyntaxTreeVisitor
        {
            private readonly SyntaxMethodBody methodBody;

            public GotoLinkVisitor(SyntaxMethodBody methodBody)
            {
                this.methodBody = methodBody;
            }

            public override object VisitGotoExpression(IGotoExpression gotoExpression)
            {
                SyntaxInstructionSequence parent = this.GetParentSyntaxInstructionSequence(gotoExpression);

                if (parent.ParentElement is ConditionalExpression)
                {
                    var syntaxConditionalExpression = this.GetParentSyntaxInstructionSequence((ConditionalExpression)parent.ParentElement);
                    var target = this.methodBody.GetSyntaxSequence((InstructionSequence)gotoExpression.Target);

                    syntaxConditionalExpression.AddSuccessor(parent);
                    parent.AddPredecessor(syntaxConditionalExpression);

                    parent.AddSuccessor(target);
                    target.AddPredecessor(parent);
                }


                return base.VisitGotoExpression(gotoExpression);
            }

            private SyntaxInstructionSequence GetParentSyntaxInstructionSequence(IExpression element)
            {
                while (element != null && !(element is SyntaxInstructionSequence))
                {
                    element = ((ISyntaxElement)element).ParentElement as IExpression;
                }

                return element as SyntaxInstructionSequence;
            }
        }
    }
}
