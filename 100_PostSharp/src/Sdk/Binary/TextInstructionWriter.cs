/*
 * Renders a method body as ILAsm-style text through an ILWriter. WriteIL creates an instruction
 * reader and walks the block tree from the root block. ProcessBlock writes the handler keywords,
 * .try, braces, .locals and constant comments for each block. It then recurses into child blocks,
 * or, for leaf blocks, writes each instruction sequence as a label followed by its instructions.
 * Each instruction gets this writer through its Write method, and the Emit overrides print the
 * opcode and its operand, resolving references against the method's generic context.
 * Sequence-point state carries across calls so repeated documents and runs of hidden points are
 * not restated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Symbols;
using PostSharp.Sdk.Utilities;
using System.Reflection;
using ExceptionHandler = PostSharp.Sdk.CodeModel.ExceptionHandler;
using System.Text;
using System.IO;
using System.Globalization;
using PostSharp.Sdk.Collections;
#pragma warning disable 282

namespace PostSharp.Sdk.Binary
{


    internal class TextInstructionWriter : BaseInstructionWriter, IDisposable
    {


        /// <summary>
        /// Indexed by local variable ordinal up to LocalVariableMaxOrdinal. A true entry means the
        /// local lacks a debug symbol, and such locals are listed explicitly in the root .locals.
        /// </summary>
        private readonly bool[] localHasMissingSymbol;
        /// <summary>
        /// Indexed by local variable ordinal. A false entry means no symbol refers to the local,
        /// which also makes it be listed explicitly in the root .locals.
        /// </summary>
        private readonly bool[] localHasReference;
        /// <summary>
        /// Scratch text buffer used to render a catch type to a string. It is created lazily by
        /// InitializeMemoryWriter.
        /// </summary>
        private StringBuilder memoryIlWriterStringBuilder;
        private StringWriter memoryIlWriterStringWriter;
        private ILWriter memoryIlWriter;
        private readonly ILWriter writer;

        /// <summary>
        /// Generic context of the method, passed to every type, field, method and signature
        /// reference so generic parameters resolve against this method.
        /// </summary>
        private readonly GenericMap genericMap;
        /// <summary>
        /// Only set while WriteIL runs. ProcessBlock and ProcessInstructions rely on it being
        /// non-null.
        /// </summary>
        private InstructionReader reader;
        private int nextBlockId;
        /// <summary>
        /// File name given in the last .line directive. A new document name is written only when it
        /// changes, and the field is reset to null after hidden or special points so the next
        /// normal point restates the file.
        /// </summary>
        private string lastSymbolDocument;
        /// <summary>
        /// Static, so the counter is shared by every instance and keeps increasing across methods.
        /// It only feeds the second number of hidden and special .line directives.
        /// </summary>
        private static int sequencePointIndex;
        /// <summary>
        /// Set after a hidden point is written, so consecutive hidden points collapse into a single
        /// directive.
        /// </summary>
        private bool lastSymbolIsHidden;

        /// <summary>
        /// The caller supplies the writer and both per-local flag arrays. Dispose does not release
        /// the writer.
        /// </summary>
        internal TextInstructionWriter(MethodBodyDeclaration body, ILWriter writer, bool[] localHasMissingSymbol, bool[] localHasReference)
            : base(body)
        {
            this.localHasMissingSymbol = localHasMissingSymbol;
            this.localHasReference = localHasReference;
            this.writer = writer;
            this.genericMap = body.Method.GetGenericContext(GenericContextOptions.None);
        }

        protected ILWriter Writer
        {
            get { return this.writer; }
        }

        /// <summary>
        /// Creates the string-backed ILWriter on first use. Later calls only clear the
        /// StringBuilder, so the writer and its StringWriter are reused.
        /// </summary>
        private void InitializeMemoryWriter()
        {
            if (this.memoryIlWriter == null)
            {
                this.memoryIlWriterStringBuilder = new StringBuilder(256);
                this.memoryIlWriterStringWriter = new StringWriter(this.memoryIlWriterStringBuilder,
                                                                   CultureInfo.InvariantCulture);
                this.memoryIlWriter = new ILWriter(this.memoryIlWriterStringWriter);
            }
            else
            {
                this.memoryIlWriterStringBuilder.Length = 0;
            }
        }

        public override void EmitPrefix(InstructionPrefixes prefix)
        {
            if (prefix == InstructionPrefixes.None)
                return;

            // Each prefix flag present is written on its own line before the instruction, in the
            // order tail, readonly, volatile, unaligned.
            if ((prefix & InstructionPrefixes.Tail) != 0)
            {
                this.Writer.WriteKeyword("tail.");
                this.Writer.WriteLineBreak();
            }

            if ((prefix & InstructionPrefixes.ReadOnly) != 0)
            {
                this.Writer.WriteKeyword("readonly.");
                this.Writer.WriteLineBreak();
            }

            if ((prefix & InstructionPrefixes.Volatile) != 0)
            {
                this.Writer.WriteKeyword("volatile.");
                this.Writer.WriteLineBreak();
            }

            // Unaligned4 acts as the mask over the alignment bits. The masked value must equal
            // exactly one of the three alignment prefixes; any other combination throws an
            // invalid-enumeration exception.
            if ((prefix & InstructionPrefixes.Unaligned4) != 0)
            {
                this.Writer.WriteKeyword("unaligned.");

                switch (prefix & InstructionPrefixes.Unaligned4)
                {
                    case InstructionPrefixes.Unaligned1:
                        this.Writer.WriteInteger(1, IntegerFormat.Decimal);
                        break;
                    case InstructionPrefixes.Unaligned2:
                        this.Writer.WriteInteger(2, IntegerFormat.Decimal);
                        break;
                    case InstructionPrefixes.Unaligned4:
                        this.Writer.WriteInteger(4, IntegerFormat.Decimal);
                        break;
                    default:
                        throw ExceptionHelper.CreateInvalidEnumerationValueException(prefix, "prefix");
                }
                this.Writer.WriteLineBreak();
            }
        }

        public override void EmitInstruction(OpCodeNumber code)
        {
            // A zero opcode number writes nothing at all.
            if (code != 0)
                this.Writer.WriteInstruction(code);
        }

        public override void EmitInstructionSignature(OpCodeNumber code, StandaloneSignatureDeclaration signature)
        {
            this.Writer.WriteInstruction(code);
            signature.WriteILReference(this.Writer, this.genericMap, WriteTypeReferenceOptions.None);
        }

        public override void EmitInstructionField(OpCodeNumber code, IField field)
        {
            this.Writer.WriteInstruction(code);

            // ldtoken needs the field keyword so the token kind is explicit in the text.
            if (code == OpCodeNumber.Ldtoken)
                this.Writer.WriteKeyword("field");

            ((IFieldInternal)field).WriteILReference(this.Writer, this.genericMap);
        }

        public override void EmitInstructionByte(OpCodeNumber code, byte operand)
        {
            this.Writer.WriteInstruction(code);
            // The byte is reinterpreted as signed before printing, so an operand of 255 prints as
            // -1.
            this.Writer.WriteInteger((sbyte)operand, IntegerFormat.Decimal);
        }

        public override void EmitInstructionInt64(OpCodeNumber code, Int64 operand)
        {
            this.Writer.WriteInstruction(code);
            this.Writer.WriteInteger(operand);
        }

        public override void EmitInstructionInt32(OpCodeNumber code, Int32 operand)
        {
            this.Writer.WriteInstruction(code);
            // The operand is widened as unsigned before printing, so -1 is written as the hex form
            // of 4294967295 rather than as a negative number.
            this.Writer.WriteInteger((UInt64)(UInt32)operand, IntegerFormat.HexLower);
        }

        public override void EmitInstructionInt16(OpCodeNumber code, Int16 operand)
        {
            this.Writer.WriteInstruction(code);
            this.Writer.WriteInteger(operand);
        }

        public override void EmitInstructionSingle(OpCodeNumber code, float operand)
        {
            this.Writer.WriteInstruction(code);
            this.Writer.WriteSingle(operand);
        }

        public override void EmitInstructionDouble(OpCodeNumber code, double operand)
        {
            this.Writer.WriteInstruction(code);
            this.Writer.WriteDouble(operand);
        }

        public override void EmitInstructionString(OpCodeNumber code, LiteralString operand)
        {
            this.Writer.WriteInstruction(code);
            this.Writer.WriteQuotedString(operand, WriteStringOptions.DoubleQuoted);
        }

        public override void EmitInstructionMethod(OpCodeNumber code, IMethod method)
        {
            this.Writer.WriteInstruction(code);

            // ldtoken needs the method keyword so the token kind is explicit in the text.
            if (code == OpCodeNumber.Ldtoken)
                this.Writer.WriteKeyword("method");

            ((IMethodInternal)method).WriteILReference(this.Writer, this.genericMap, WriteMethodReferenceOptions.None);
        }

        public override void EmitSwitchInstruction(InstructionSequence[] switchTargets)
        {
            this.Writer.WriteInstruction(OpCodeNumber.Switch);
            this.Writer.WriteSymbol('(');
            // The targets are listed one per line, separated by commas and aligned at the position
            // marked after the opening parenthesis. An empty target array writes only the
            // parentheses.
            this.Writer.MarkAutoIndentLocation();
            this.Writer.WriteLineBreak();
            for (int i = 0; i < switchTargets.Length; i++)
            {
                if (i > 0)
                {
                    this.Writer.WriteSymbol(',');
                    this.Writer.WriteLineBreak();
                }
                switchTargets[i].WriteILReference(this.Writer);
            }
            this.Writer.WriteSymbol(')');
            this.Writer.ResetIndentLocation();
        }

        public override void EmitInstructionType(OpCodeNumber code, ITypeSignature type)
        {
            this.Writer.WriteInstruction(code);
            ((ITypeSignatureInternal)type).WriteILReference(this.Writer, this.genericMap, WriteTypeReferenceOptions.None);
        }

        public override void EmitInstructionParameter(OpCodeNumber code, ParameterDeclaration parameter)
        {
            this.Writer.WriteInstruction(code);
            parameter.WriteILReference(this.Writer);
        }

        public override void EmitInstructionLocalVariable(OpCodeNumber code, LocalVariableSymbol localVariableSymbol)
        {
            this.Writer.WriteInstruction(code);
            localVariableSymbol.WriteILReference(this.Writer);
        }

        public override void EmitBranchingInstruction(OpCodeNumber code, InstructionSequence sequence)
        {
            OpCodeNumber instruction;
            OpCodeNumber longInstruction;
            // Only the long form of the branch is written, and the short form is discarded, so the
            // text never relies on branch-distance limits.
            FindBranchingOpCode(code, out instruction, out longInstruction);
            this.Writer.WriteInstruction(longInstruction);
            sequence.WriteILReference(this.Writer);
            // The target sequence's comment, when present, follows the label on the same line.
            if (!string.IsNullOrEmpty(sequence.Comment))
                this.Writer.WriteComment(sequence.Comment);
        }

        public override void EmitPrefixType(OpCodeNumber prefix, ITypeSignature type)
        {
            // Only the constrained prefix is accepted; any other prefix opcode throws an argument
            // exception. The line break after the type puts the prefixed instruction on the next
            // line.
            if (prefix == OpCodeNumber.Constrained)
            {
                this.Writer.WriteKeyword("constrained. ");
                ((ITypeSignatureInternal)type).WriteILReference(this.Writer, this.genericMap, WriteTypeReferenceOptions.None);
            }
            else
            {
                throw
                    ExceptionHelper.Core.CreateArgumentException("prefix", "UnexpectedInstruction", prefix);
            }
            this.Writer.WriteLineBreak();
        }

        public override void EmitSymbolSequencePoint(SymbolSequencePoint sequencePoint)
        {
            if (sequencePoint.IsHidden)
            {
                // Only the first of a run of hidden points is written. Later hidden points produce
                // nothing, not even a line break, until a visible point resets the flag.
                if (!this.lastSymbolIsHidden)
                {
                    this.Writer.WriteRaw(String.Format(
                                             CultureInfo.InvariantCulture,
                                             ".line 0x00feefee,{0} : 0,0",
                                             sequencePointIndex++));

                    this.lastSymbolDocument = null;
                    this.lastSymbolIsHidden = true;
                }
            }
            else if (sequencePoint.IsSpecial)
            {
                // Special points print their start line in hex with zero columns and no document.
                // They clear the last document so the next normal point restates its file.
                this.Writer.WriteRaw(String.Format(
                                         CultureInfo.InvariantCulture,
                                         ".line 0x{0:x},{1} : 0,0",
                                         sequencePoint.StartLine,
                                         sequencePointIndex++));

                this.lastSymbolDocument = null;
                this.lastSymbolIsHidden = false;
            }
            else
            {
                this.Writer.WriteKeyword(".line");
                this.Writer.WriteInteger(sequencePoint.StartLine, IntegerFormat.Decimal);
                this.Writer.WriteSymbol(',', SymbolSpacingKind.None, SymbolSpacingKind.None);
                this.Writer.WriteInteger(sequencePoint.EndLine, IntegerFormat.Decimal);

                // The first normal point, or any point whose file differs from the last one
                // written, must name its document.
                bool mustWriteDocument = sequencePoint.SourceDocument.FileName != this.lastSymbolDocument;

                // Columns are written when a start column exists, or whenever the document must be
                // written, since the file name follows the column part. Negative columns are
                // clamped to 0; for example, StartColumn -1 with a new document gives ": 0,0"
                // followed by the file name.
                if ((sequencePoint.StartColumn >= 0) | mustWriteDocument)
                {
                    this.Writer.WriteSymbol(':', SymbolSpacingKind.Required, SymbolSpacingKind.Required);
                    this.Writer.WriteInteger((Math.Max(sequencePoint.StartColumn, 0)), IntegerFormat.Decimal);

                    this.Writer.WriteSymbol(',', SymbolSpacingKind.None, SymbolSpacingKind.None);
                    this.Writer.WriteInteger((Math.Max(sequencePoint.EndColumn, 0)), IntegerFormat.Decimal);
                }

                if (mustWriteDocument)
                {
                    this.Writer.WriteQuotedString(
                        sequencePoint.SourceDocument.FileName,
                        WriteStringOptions.IgnoreByteArray);
                    this.lastSymbolDocument = sequencePoint.SourceDocument.FileName;
                }

                this.lastSymbolIsHidden = false;
            }
            this.Writer.WriteLineBreak();
        }

        public override void EmitSymbolAsyncYieldPoint()
        {
            this.Writer.WriteCommentLine("Async yield point.");
        }

        public override void EmitSymbolAsyncResumePoint()
        {
            this.Writer.WriteCommentLine("Async resume point.");
        }

        private void ProcessBlock(InstructionBlock block, bool openBlock)
        {
            // Each block entered must be matched by LeaveInstructionBlock at the end of this
            // method, keeping the reader's nesting in step with the recursion.
            this.nextBlockId++;
            this.reader.EnterInstructionBlock(block);

            // A block gets its own braces when the caller asks for them, or when it has locals, a
            // comment, state machine fields, is a handler, has handlers, or has custom debugging
            // information. The root is called with false, so it only gets braces for these
            // reasons.
            openBlock = openBlock
                        | block.HasLocalVariableSymbols | block.Comment != null | block.HasStateMachineFields |
                        block.IsExceptionHandler | block.HasExceptionHandlers |
                        block.CustomDebuggingInformation != null;

            // Write handlers
            bool explicitExceptionHandler = false;
            if (block.IsExceptionHandler)
            {
                ExceptionHandler eh = block.ParentExceptionHandler;

                // Handler keywords are written before the block body. When a keyword is written,
                // explicitExceptionHandler records it so an enclosing brace can be opened around a
                // nested .try below.
                switch (block.ExceptionHandlerKind)
                {
                    case ExceptionHandlerKind.Catch:

                        switch (eh.Options)
                        {
                            // The catch part of a filter handler writes no keyword here; its
                            // filter section is a separate block of kind Filter that writes
                            // "filter".
                            case ExceptionHandlingClauseOptions.Filter:
                                break;

                            case ExceptionHandlingClauseOptions.Fault:
                                this.Writer.WriteKeyword("fault");
                                this.Writer.WriteLineBreak();
                                explicitExceptionHandler = true;
                                break;

                            case ExceptionHandlingClauseOptions.Clause:
                                // The catch type is rendered into the scratch writer so the whole
                                // "catch <type>" text can be passed to WriteKeyword as one string.
                                this.InitializeMemoryWriter();
                                ((ITypeSignatureInternal)eh.CatchType).WriteILReference(this.memoryIlWriter, this.genericMap, WriteTypeReferenceOptions.None);
                                // Both writers are flushed before reading the builder so that text
                                // still buffered in the ILWriter appears in the catch string.
                                this.memoryIlWriter.Flush();
                                this.memoryIlWriterStringWriter.Flush();
                                this.Writer.WriteKeyword("catch " + this.memoryIlWriterStringWriter?.ToString());
                                this.Writer.WriteLineBreak();
                                explicitExceptionHandler = true;
                                break;

                            default:
                                // Any other clause option is treated as an impossible state.
                                throw new AssertionFailedException();
                        }
                        break;

                    case ExceptionHandlerKind.Filter:
                        this.Writer.WriteKeyword("filter");
                        this.Writer.WriteLineBreak();
                        explicitExceptionHandler = true;
                        break;

                    case ExceptionHandlerKind.Finally:
                        this.Writer.WriteKeyword("finally");
                        this.Writer.WriteLineBreak();
                        explicitExceptionHandler = true;
                        break;
                }
            }

            // Prepare other handlers.
            int openedBlockCount = 0;
            if (block.HasExceptionHandlers)
            {
                // When this block is itself a written handler that also has handlers, an extra
                // brace opens first, so the handler keyword is followed by a body containing the
                // .try.
                if (explicitExceptionHandler)
                {
                    this.Writer.BeginBlock();
                    openedBlockCount++;
                }
                this.Writer.WriteKeyword(".try");
                this.Writer.WriteLineBreak();
            }

            if (openBlock)
            {
                this.Writer.BeginBlock();
                // openedBlockCount counts every BeginBlock so that exactly that many EndBlock
                // calls close them at the end.
                openedBlockCount++;

                // Write blocks custom attributes.
                CustomDebuggingInformation currentCustomDebuggingInformation = block.CustomDebuggingInformation;
                while (currentCustomDebuggingInformation != null)
                {
                    this.writer.WriteCommentLine(currentCustomDebuggingInformation.ToString());
                    currentCustomDebuggingInformation = currentCustomDebuggingInformation.Next;
                }

                // State machine fields appear only as comment lines, one per field number.
                if (block.HasStateMachineFields)
                {
                    foreach (int stateMachineField in block.StateMachineFields)
                    {
                        this.Writer.WriteCommentLine(
                            string.Format(CultureInfo.InvariantCulture, "Iterator Scope for #{0}", stateMachineField));
                    }
                }
            }

            // Search for missing local variables.
            bool isMissingLocalVariables = false;
            // Locals without a symbol, or not referenced by any symbol, are declared only in a
            // block whose parent is the method body itself, and only if the method has locals. The
            // scan stops at the first such local.
            if (Object.ReferenceEquals(this.MethodBody, block.Parent) && this.MethodBody.LocalVariableMaxOrdinal > 0)
            {
                for (int i = 0; i < this.MethodBody.LocalVariableMaxOrdinal; i++)
                {
                    if (this.localHasMissingSymbol[i] || !this.localHasReference[i])
                    {
                        isMissingLocalVariables = true;
                        break;
                    }
                }
            }


            // Write local variables.
            if (block.HasLocalVariableSymbols | isMissingLocalVariables)
            {
                this.Writer.WriteKeyword(".locals");
                if (this.MethodBody.InitLocalVariables)
                {
                    this.Writer.WriteKeyword("init");
                }

                this.Writer.WriteSymbol('(', SymbolSpacingKind.Required, SymbolSpacingKind.Required);
                this.Writer.MarkAutoIndentLocation();

                bool first = true;

                // Write named local variables.
                if (block.HasLocalVariableSymbols)
                {
                    // The symbols are copied before sorting so the block's own collection keeps
                    // its order. The sort uses the symbols' default comparison.
                    List<LocalVariableSymbol> symbols = new List<LocalVariableSymbol>(block.LocalVariableSymbols);
                    symbols.Sort();

                    foreach (LocalVariableSymbol localVariableSymbol in symbols)
                    {
                        if (first)
                            first = false;
                        else
                        {
                            this.Writer.WriteSymbol(',');
                            this.Writer.WriteLineBreak();
                        }
                        localVariableSymbol.WriteILDefinition(this.Writer, this.genericMap);

                        CustomDebuggingInformation currentCustomDebuggingInformation =
                            localVariableSymbol.CustomDebuggingInformation;

                        while (currentCustomDebuggingInformation != null)
                        {
                            this.writer.WriteComment(currentCustomDebuggingInformation.ToString());
                            currentCustomDebuggingInformation = currentCustomDebuggingInformation.Next;
                        }
                    }
                }

                // Write local variables for which no symbol exist.
                if (isMissingLocalVariables)
                {
                    // nextHole counts the unnamed locals written so far. The "[i]" ordinal prefix
                    // is written when named symbols share the list, or when the ordinal no longer
                    // matches that count. For example, if locals 0 and 2 need listing but 1 does
                    // not, local 0 prints without a prefix and local 2 prints as "[2]".
                    int nextHole = 0;
                    for (int i = 0; i < this.MethodBody.LocalVariableMaxOrdinal; i++)
                    {
                        LocalVariableDeclaration localVariable = this.MethodBody.GetLocalVariable(i);
                        // Ordinals with no declared local variable are skipped, so they leave gaps
                        // that force explicit ordinals afterwards.
                        if (localVariable != null && (this.localHasMissingSymbol[i] || !this.localHasReference[i]))
                        {
                            if (!first)
                            {
                                this.Writer.WriteSymbol(',');
                                this.Writer.WriteLineBreak();
                            }
                            else
                            {
                                first = false;
                            }

                            if (block.HasLocalVariableSymbols || nextHole != i)
                            {
                                this.Writer.WriteSymbol('[');
                                this.Writer.WriteInteger(i, IntegerFormat.Decimal);
                                this.Writer.WriteSymbol(']');
                            }

                            ((ITypeSignatureInternal) localVariable.Type).WriteILReference(
                                this.Writer, this.genericMap,
                                WriteTypeReferenceOptions.WriteTypeKind);
                            nextHole++;
                        }
                    }
                }

                this.Writer.WriteSymbol(')');
                this.Writer.ResetIndentLocation();
                this.Writer.WriteLineBreak();

                // Write constants.
                if (block.HasLocalConstantSymbols)
                {
                    for (int i = 0; i < block.LocalConstantSymbolCount; i++)
                    {
                        LocalConstantSymbol constant = block.GetLocalConstantSymbol(i);
                        this.writer.WriteCommentLine(
                            string.Format(
                                CultureInfo.InvariantCulture, ".constant {0} {1} = {2}", constant.Type, constant.Name,
                                constant.Value ?? "null"));
                        CustomDebuggingInformation currentCustomDebuggingInformation =
                            constant.CustomDebuggingInformation;

                        while (currentCustomDebuggingInformation != null)
                        {
                            this.writer.WriteComment(currentCustomDebuggingInformation.ToString());
                            currentCustomDebuggingInformation = currentCustomDebuggingInformation.Next;
                        }
                    }
                }
            }

            // Process child blocks or instructions.
            if (block.HasChildrenBlocks)
            {
                InstructionBlock childBlock = block.FirstChildBlock;
                while (childBlock != null)
                {
                    this.ProcessBlock(childBlock, false);
                    childBlock = childBlock.NextSiblingBlock;
                }

            }
            else if (block.HasInstructionSequences)
            {
                InstructionSequence sequence = block.FirstInstructionSequence;
                while (sequence != null)
                {
                    CoreTrace.InstructionWriter?.WriteLine("Second pass: entering sequence {0}.", sequence.Token);
                    this.Writer.WriteLineBreak();
                    // The label is outdented one level, then the indent is restored, so labels
                    // stand out from the instructions under them.
                    this.Writer.Indent--;
                    this.Writer.WriteLabelReference(sequence.Token);
                    this.Writer.WriteSymbol(':');
                    this.Writer.WriteLineBreak();
                    this.Writer.Indent++;
                    this.ProcessInstructions(sequence);
                    sequence = sequence.NextSiblingSequence;
                }
            }

            // Close blocks.
            for (int i = 0; i < openedBlockCount; i++)
            {
                this.Writer.EndBlock();
            }

            this.reader.LeaveInstructionBlock();
        }

        /// <summary>
        /// Enters the sequence on the shared reader, lets each instruction write itself back
        /// through this writer, and ends each instruction with a line break. The sequence is left
        /// again so that the reader's nesting stays balanced.
        /// </summary>
        protected virtual void ProcessInstructions(InstructionSequence sequence)
        {
            this.reader.EnterInstructionSequence(sequence);

            while (this.reader.ReadInstruction())
            {
                this.reader.CurrentInstruction.Write(this);
                this.Writer.WriteLineBreak();
            }

            this.reader.LeaveInstructionSequence();
        }



        /// <summary>
        /// Entry point: the reader created here is what ProcessBlock and ProcessInstructions use,
        /// so neither may be called outside this method. The reader is disposed and cleared once
        /// the root block has been written.
        /// </summary>
        public void WriteIL()
        {
            CoreTrace.InstructionWriter?.WriteLine("Second pass for method {0}.", this.MethodBody.Method);
            this.reader = this.MethodBody.CreateInstructionReader();


            ISourceDocument anySymbolDocument = this.MethodBody.AnySymbolDocument;
            // A .language directive is written only when the body has some symbol document, with
            // the language value wrapped in braces and quoted.
            if (anySymbolDocument != null)
            {
                this.Writer.WriteKeyword(".language");
                this.Writer.WriteQuotedString("{" + anySymbolDocument.Language.ToString() + "}");
                this.Writer.WriteLineBreak();
                this.Writer.WriteLineBreak();
            }

            this.ProcessBlock(this.MethodBody.RootInstructionBlock, false);

            this.reader.Dispose();
            this.reader = null;
        }

        /// <summary>
        /// Only the lazily created scratch writers are released. The ILWriter passed to the
        /// constructor is left to its caller.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            this.memoryIlWriter?.Dispose();
            this.memoryIlWriterStringWriter?.Dispose();
        }

        public void Dispose()
        {
            this.Dispose(true);
        }
    }
}
