/*
 * Copies a tree of instruction blocks from a source method body into a target body, rewriting
 * operands along the way. Translate(InstructionBlock) walks the source tree recursively and
 * creates matching blocks, local-variable symbols, instruction sequences and exception handlers in
 * the target. Meanwhile an InstructionReader replays every source instruction into the nested
 * TranslatingInstructionWriter. That writer passes types, methods and fields through the abstract
 * Translate hooks, sends argument and `this` access to the abstract Emit hooks, and remaps locals
 * and branch targets through maps shared with the outer class. Target sequences and locals are
 * created lazily on first reference, so a forward branch and the later traversal of its target
 * resolve to the same object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    internal abstract class MethodBodyTranslator : IDisposable
    {
        private readonly MethodBodyDeclaration sourceMethodBody;
        private readonly MethodBodyDeclaration targetMethodBody;
        /// <summary>
        /// Target blocks indexed by the source block's Token; the array is sized from
        /// InstructionBlockCount, so every source token must fall below that count.
        /// </summary>
        private readonly InstructionBlock[] blockMap;
        /// <summary>
        /// Target sequences indexed by source sequence Token, so a sequence first reached as a
        /// branch or switch target and later reached by traversal maps to one single target
        /// sequence.
        /// </summary>
        private readonly InstructionSequence[] sequenceMap;
        /// <summary>
        /// Target locals indexed by source ordinal and filled on first use by
        /// GetTranslatedLocalVariable.
        /// </summary>
        private readonly LocalVariableDeclaration[] localVariableMap;
        /// <summary>
        /// Source-to-target symbol pairs recorded while blocks are translated, so symbol-based
        /// local instructions can emit the matching target symbol.
        /// </summary>
        private readonly Dictionary<LocalVariableSymbol, LocalVariableSymbol> localVariableSymbolMap = new Dictionary<LocalVariableSymbol, LocalVariableSymbol>();
        private readonly InstructionReader instructionReader;
        private readonly TranslatingInstructionWriter instructionWriter;

        /// <summary>
        /// The argument hooks receive parameter ordinals that do not count `this`; for instance
        /// methods the nested writer subtracts one from ldarg.N before calling EmitLoadArgument.
        /// </summary>
        protected abstract void EmitLoadArgumentAddress(int ordinal, InstructionWriter writer);

        protected abstract void EmitStoreArgument(int ordinal, InstructionWriter writer);

        /// <summary>
        /// Emitted in place of ldarg.0 when the source method is an instance method.
        /// </summary>
        protected abstract void EmitLoadInstance(InstructionWriter writer);

        protected abstract void EmitLoadArgument(int index, InstructionWriter writer);

        /// <summary>
        /// The Translate hooks are applied to every type, method and field operand and to the type
        /// of each local created in the target body.
        /// </summary>
        protected abstract ITypeSignature Translate(ITypeSignature typeSignature);

        protected abstract IMethod Translate(IMethod method);

        protected abstract IField Translate(IField field);

        /// <summary>
        /// Creates the reader over the source body and binds the writer to this translator; the
        /// three maps are sized from the source body's counts and start empty.
        /// </summary>
        protected MethodBodyTranslator(MethodBodyDeclaration sourceMethodBody, MethodBodyDeclaration targetMethodBody)
        {
            this.sourceMethodBody = sourceMethodBody;
            this.targetMethodBody = targetMethodBody;
            this.instructionReader = sourceMethodBody.CreateInstructionReader();
            this.instructionWriter = new TranslatingInstructionWriter(this);

            this.sequenceMap = new InstructionSequence[sourceMethodBody.InstructionSequenceCount];
            this.localVariableMap = new LocalVariableDeclaration[sourceMethodBody.LocalVariableMaxOrdinal];
            this.blockMap = new InstructionBlock[sourceMethodBody.InstructionBlockCount];
        }

        /// <summary>
        /// Translates a whole source block and returns a new block with no parent, which the caller
        /// must attach. The source block is deleted afterwards, so the same block cannot be
        /// translated twice.
        /// </summary>
        protected InstructionBlock Translate(InstructionBlock instructionBlock)
        {
            // Root blocks have no parent; only an attached block needs detaching.
            if (instructionBlock.Parent != null)
                instructionBlock.Detach();
            InstructionBlock newBlock = this.TranslateInstructionBlock(instructionBlock, null);
            instructionBlock.Delete();
            return newBlock;
        }

        /// <summary>
        /// Recursive step. Non-handler children are attached to newParentBlock, while handler
        /// blocks are created without a parent and attached through the AddExceptionHandler calls.
        /// </summary>
        private InstructionBlock TranslateInstructionBlock(InstructionBlock instructionBlock, InstructionBlock newParentBlock)
        {
            // The reader must be inside the block before its sequences are read; it is left again
            // before the handlers are processed, because each handler's recursion enters its own
            // block.
            this.instructionReader.EnterInstructionBlock(instructionBlock);
            InstructionBlock newBlock = this.targetMethodBody.CreateInstructionBlock();
            blockMap[instructionBlock.Token] = newBlock;

            if (newParentBlock != null)
                newParentBlock.AddChildBlock(newBlock);

            for (int i = 0; i < instructionBlock.LocalVariableSymbolCount; i++)
            {
                LocalVariableSymbol oldSymbol = instructionBlock.GetLocalVariableSymbol(i);
                // Each symbol keeps its name but is bound to the translated local for the same
                // source ordinal. Dictionary.Add throws if the same source symbol is mapped twice.
                LocalVariableSymbol newSymbol = new LocalVariableSymbol(this.GetTranslatedLocalVariable(oldSymbol.LocalVariable.Ordinal), oldSymbol.Name);
                newBlock.AddLocalVariableSymbol(newSymbol);
                this.localVariableSymbolMap.Add(oldSymbol, newSymbol);
            }

            // Child blocks are checked first, so a block with children never has its own sequences
            // translated here.
            if (instructionBlock.HasChildrenBlocks)
            {
                InstructionBlock child = instructionBlock.FirstChildBlock;
                do
                {
                    // Handler blocks appear among the children but are skipped here and translated
                    // once through the handler loop below.
                    if (!child.IsExceptionHandler)
                        this.TranslateInstructionBlock(child, newBlock);
                    child = child.NextSiblingBlock;
                }
                while (child != null);
            }
            else if (instructionBlock.HasInstructionSequences)
            {
                InstructionSequence child = instructionBlock.FirstInstructionSequence;
                do
                {
                    // This may return a sequence already created by an earlier branch to it.
                    // Adding it here places it in the new block in source order.
                    InstructionSequence newChild = this.GetTranslatedInstructionSequence(child);
                    newBlock.AddInstructionSequence(newChild);
                    this.TranslateInstructionSequence(child, newChild);
                    child = child.NextSiblingSequence;
                }
                while (child != null);
            }

            this.instructionReader.LeaveInstructionBlock();

            if (instructionBlock.HasExceptionHandlers)
            {
                for (ExceptionHandler eh = instructionBlock.FirstExceptionHandler; eh != null; eh = eh.NextSiblingExceptionHandler)
                {
                    InstructionBlock newHandler = this.TranslateInstructionBlock(eh.HandlerBlock, null);
                    // Catch types are passed through as they are, without the Translate hook. An
                    // Options value outside the four cases adds no handler, although its handler
                    // block has already been translated.
                    switch (eh.Options)
                    {
                        case ExceptionHandlingClauseOptions.Clause:
                            newBlock.AddExceptionHandlerCatch(eh.CatchType, newHandler);
                            break;

                        case ExceptionHandlingClauseOptions.Fault:
                            newBlock.AddExceptionHandlerFault(newHandler);
                            break;

                        case ExceptionHandlingClauseOptions.Filter:
                            // For a filter clause, the filter block is translated after its
                            // handler block.
                            InstructionBlock newFilter = this.TranslateInstructionBlock(eh.FilterBlock, null);
                            newBlock.AddExceptionHandlerFilter(newHandler, newFilter);
                            break;

                        case ExceptionHandlingClauseOptions.Finally:
                            newBlock.AddExceptionHandlerFinally(newHandler);
                            break;
                    }
                }
            }

            return newBlock;
        }

        /// <summary>
        /// Replays one sequence: the writer must be attached to the target sequence before reading
        /// starts, and it is detached before the reader leaves, the reverse of the entry order.
        /// </summary>
        private void TranslateInstructionSequence(InstructionSequence sequence, InstructionSequence newSequence)
        {
            this.instructionReader.EnterInstructionSequence(sequence);
            this.instructionWriter.AttachInstructionSequence(newSequence);

            while (this.instructionReader.ReadInstruction())
            {
                // Write dispatches back into the TranslatingInstructionWriter overrides, which is
                // where every rewrite happens.
                this.instructionReader.CurrentInstruction.Write(this.instructionWriter);
            }

            this.instructionWriter.DetachInstructionSequence();
            this.instructionReader.LeaveInstructionSequence();
        }

        public void Dispose()
        {
            this.instructionWriter.Dispose();
            this.instructionReader.Dispose();
        }

        /// <summary>
        /// Example: a branch to source sequence token 5 met before sequence 5 is traversed creates
        /// the target sequence here. The later traversal finds it in sequenceMap and reuses it.
        /// </summary>
        private InstructionSequence GetTranslatedInstructionSequence(InstructionSequence sequence)
        {
            InstructionSequence newSequence = this.sequenceMap[sequence.Token];
            if (newSequence == null)
            {
                newSequence = this.targetMethodBody.CreateInstructionSequence();
                this.sequenceMap[sequence.Token] = newSequence;
            }

            return newSequence;
        }


        /// <summary>
        /// Creates the target local on first reference, with the source local's type translated.
        /// Its ordinal in the target body can differ from the source ordinal, so callers read
        /// .Ordinal from the result.
        /// </summary>
        private LocalVariableDeclaration GetTranslatedLocalVariable(int ordinal)
        {
            LocalVariableDeclaration newLocal = this.localVariableMap[ordinal];
            if (newLocal == null)
                this.localVariableMap[ordinal] = newLocal = targetMethodBody.CreateLocalVariable(Translate(this.sourceMethodBody.GetLocalVariable(ordinal).Type));
            return newLocal;
        }

        /// <summary>
        /// Receives each source instruction and re-emits it through the InstructionWriter obtained
        /// from InstructionWriter.GetInstance. It rewrites operands that refer to the source body
        /// and copies all other operands unchanged.
        /// </summary>
        private class TranslatingInstructionWriter : BaseInstructionWriter, IDisposable
        {
            private readonly MethodBodyTranslator translator;
            private readonly InstructionWriter instructionWriter;

            public TranslatingInstructionWriter(MethodBodyTranslator translator)
            {
                this.translator = translator;
                this.instructionWriter = InstructionWriter.GetInstance();
            }

            public override void EmitPrefix(InstructionPrefixes prefix)
            {
                this.instructionWriter.EmitPrefix(prefix);
            }

            /// <summary>
            /// The prefix type operand is translated like any other type.
            /// </summary>
            public override void EmitPrefixType(OpCodeNumber prefix, ITypeSignature type)
            {
                this.instructionWriter.EmitPrefixType(prefix, this.translator.Translate(type));
            }

            /// <summary>
            /// The short ldarg.0 to ldarg.3 forms go to the argument hooks. The short ldloc and
            /// stloc forms carry their ordinal in the opcode, so they are re-emitted as the long
            /// form with a translated ordinal. All other opcodes with no operand are copied.
            /// </summary>
            public override void EmitInstruction(OpCodeNumber code)
            {
                switch (code)
                {
                    case OpCodeNumber.Ldarg_0:
                        this.EmitLoadArgument(0);
                        break;

                    case OpCodeNumber.Ldarg_1:
                        this.EmitLoadArgument(1);
                        break;

                    case OpCodeNumber.Ldarg_2:
                        this.EmitLoadArgument(2);
                        break;

                    case OpCodeNumber.Ldarg_3:
                        this.EmitLoadArgument(3);
                        break;

                    case OpCodeNumber.Ldloc_0:
                        this.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, 0);
                        break;

                    case OpCodeNumber.Ldloc_1:
                        this.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, 1);
                        break;

                    case OpCodeNumber.Ldloc_2:
                        this.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, 2);
                        break;

                    case OpCodeNumber.Ldloc_3:
                        this.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, 3);
                        break;

                    case OpCodeNumber.Stloc_0:
                        this.EmitInstructionLocalVariable(OpCodeNumber.Stloc, 0);
                        break;

                    case OpCodeNumber.Stloc_1:
                        this.EmitInstructionLocalVariable(OpCodeNumber.Stloc, 1);
                        break;

                    case OpCodeNumber.Stloc_2:
                        this.EmitInstructionLocalVariable(OpCodeNumber.Stloc, 2);
                        break;

                    case OpCodeNumber.Stloc_3:
                        this.EmitInstructionLocalVariable(OpCodeNumber.Stloc, 3);
                        break;

                    default:
                        this.instructionWriter.EmitInstruction(code);
                        break;
                }
            }

            /// <summary>
            /// Whether the method is static is read from the method that owns the sequence the
            /// reader is in. Example: in an instance method, ldarg.0 becomes EmitLoadInstance and
            /// ldarg.2 becomes EmitLoadArgument(1); in a static method, ldarg.2 becomes
            /// EmitLoadArgument(2).
            /// </summary>
            private void EmitLoadArgument(int index)
            {
                if (this.translator.instructionReader.CurrentInstructionSequence.MethodBody.Method.IsStatic)
                {
                    this.translator.EmitLoadArgument(index, this.instructionWriter);
                }
                else
                {
                    if (index == 0)
                        this.translator.EmitLoadInstance(this.instructionWriter);
                    else
                        this.translator.EmitLoadArgument(index - 1, this.instructionWriter);
                }
            }

            /// <summary>
            /// Field operands are mapped through the translator before they are written.
            /// </summary>
            public override void EmitInstructionField(OpCodeNumber code, IField field)
            {
                this.instructionWriter.EmitInstructionField(code, this.translator.Translate(field));
            }

            /// <summary>
            /// Numeric, string, signature and symbol operands have no link to the source body and
            /// are copied unchanged.
            /// </summary>
            public override void EmitInstructionByte(OpCodeNumber code, byte operand)
            {
                this.instructionWriter.EmitInstructionByte(code, operand);
            }

            public override void EmitInstructionInt64(OpCodeNumber code, long operand)
            {
                this.instructionWriter.EmitInstructionInt64(code, operand);
            }

            public override void EmitInstructionInt32(OpCodeNumber code, int operand)
            {
                this.instructionWriter.EmitInstructionInt32(code, operand);
            }

            public override void EmitInstructionInt16(OpCodeNumber code, short operand)
            {
                this.instructionWriter.EmitInstructionInt16(code, operand);
            }

            public override void EmitInstructionSingle(OpCodeNumber code, float operand)
            {
                this.instructionWriter.EmitInstructionSingle(code, operand);
            }

            public override void EmitInstructionDouble(OpCodeNumber code, double operand)
            {
                this.instructionWriter.EmitInstructionDouble(code, operand);
            }

            public override void EmitInstructionString(OpCodeNumber code, LiteralString operand)
            {
                this.instructionWriter.EmitInstructionString(code, operand);
            }

            /// <summary>
            /// Method operands are mapped through the translator before they are written.
            /// </summary>
            public override void EmitInstructionMethod(OpCodeNumber code, IMethod method)
            {
                this.instructionWriter.EmitInstructionMethod(code, this.translator.Translate(method));
            }

            /// <summary>
            /// Each switch target is remapped through the same lazy sequence map as ordinary
            /// branches, so targets not yet traversed are created here.
            /// </summary>
            public override void EmitSwitchInstruction(InstructionSequence[] switchTargets)
            {
                var newSwitchTargets = new InstructionSequence[switchTargets.Length];
                for (int i = 0; i < newSwitchTargets.Length; i++)
                {
                    newSwitchTargets[i] = this.translator.GetTranslatedInstructionSequence(switchTargets[i]);
                }

                this.instructionWriter.EmitSwitchInstruction(newSwitchTargets);
            }

            /// <summary>
            /// Type operands are mapped through the translator before they are written.
            /// </summary>
            public override void EmitInstructionType(OpCodeNumber code, ITypeSignature type)
            {
                this.instructionWriter.EmitInstructionType(code, this.translator.Translate(type));
            }

            /// <summary>
            /// Parameter ordinals are passed straight to the hooks with no offset, because they
            /// already exclude `this`. An opcode outside these six cases writes nothing.
            /// </summary>
            public override void EmitInstructionParameter(OpCodeNumber code, ParameterDeclaration parameter)
            {
                switch (code)
                {
                    case OpCodeNumber.Starg_S:
                    case OpCodeNumber.Starg:
                        this.translator.EmitStoreArgument(parameter.Ordinal, this.instructionWriter);
                        break;

                    case OpCodeNumber.Ldarg_S:
                    case OpCodeNumber.Ldarg:
                        this.translator.EmitLoadArgument(parameter.Ordinal, this.instructionWriter);
                        break;

                    case OpCodeNumber.Ldarga_S:
                    case OpCodeNumber.Ldarga:
                        this.translator.EmitLoadArgumentAddress(parameter.Ordinal, this.instructionWriter);
                        break;
                }
            }

            /// <summary>
            /// The _S opcodes are widened because the translated ordinal may not fit the short
            /// form's byte operand; the operand is always written as Int16. Long opcodes coming
            /// from EmitInstruction pass through the switch unchanged.
            /// </summary>
            private void EmitInstructionLocalVariable(OpCodeNumber opCode, int ordinal)
            {
                int newOrdinal = this.translator.GetTranslatedLocalVariable(ordinal).Ordinal;

                switch (opCode)
                {
                    case OpCodeNumber.Ldloc_S:
                        opCode = OpCodeNumber.Ldloc;
                        break;

                    case OpCodeNumber.Ldloca_S:
                        opCode = OpCodeNumber.Ldloca;
                        break;

                    case OpCodeNumber.Stloc_S:
                        opCode = OpCodeNumber.Stloc;
                        break;
                }

                this.instructionWriter.EmitInstructionInt16(opCode, (short) newOrdinal);
            }

            /// <summary>
            /// A symbol recorded during block translation is replaced by its target symbol. Any
            /// other symbol falls back to ordinal-based remapping.
            /// </summary>
            public override void EmitInstructionLocalVariable(OpCodeNumber code, LocalVariableSymbol localVariableSymbol)
            {
                LocalVariableSymbol newSymbol;
                if (this.translator.localVariableSymbolMap.TryGetValue(localVariableSymbol, out newSymbol))
                    this.instructionWriter.EmitInstructionLocalVariable(code, newSymbol);
                else
                    this.EmitInstructionLocalVariable(code, localVariableSymbol.LocalVariable.Ordinal);
            }

            public override void EmitInstructionSignature(OpCodeNumber code, StandaloneSignatureDeclaration signature)
            {
                this.instructionWriter.EmitInstructionSignature(code, signature);
            }

            public override void EmitSymbolSequencePoint(SymbolSequencePoint sequencePoint)
            {
                this.instructionWriter.EmitSymbolSequencePoint(sequencePoint);
            }

            public override void EmitSymbolAsyncYieldPoint()
            {
                this.instructionWriter.EmitSymbolAsyncYieldPoint();
            }

            public override void EmitSymbolAsyncResumePoint()
            {
                this.instructionWriter.EmitSymbolAsyncResumePoint();
            }

            /// <summary>
            /// Branch targets are remapped through the lazy sequence map, so forward branches get
            /// their target sequence created before it is traversed.
            /// </summary>
            public override void EmitBranchingInstruction(OpCodeNumber code, InstructionSequence sequence)
            {
                this.instructionWriter.EmitBranchingInstruction(code, this.translator.GetTranslatedInstructionSequence(sequence));
            }

            /// <summary>
            /// Disposes the inner writer obtained from InstructionWriter.GetInstance.
            /// </summary>
            public void Dispose()
            {
                this.instructionWriter.Dispose();
            }


            /// <summary>
            /// Called by TranslateInstructionSequence around each sequence, so every instruction
            /// emitted in between lands in the attached target sequence.
            /// </summary>
            public void AttachInstructionSequence(InstructionSequence sequence)
            {
                this.instructionWriter.AttachInstructionSequence(sequence);
            }

            public void DetachInstructionSequence()
            {
                this.instructionWriter.DetachInstructionSequence();
            }
        }
    }
}
