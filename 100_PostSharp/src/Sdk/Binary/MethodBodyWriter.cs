/*
 * Serializes a method body into IL bytes preceded by a tiny or fat method header and followed,
 * when needed, by an exception-handling section, and drives the debug writer's method, scope and
 * state-machine records. Write is the entry point: with OptimizeForSize it first writes the
 * instructions into a scratch buffer to learn the code size, referenced locals, max stack and
 * exception handlers. InspectLocalVariableReferences then builds the local signature and ordinal
 * mapping, DoSecondPass writes the real code, and WriteHeaders fills the header space reserved in
 * front of it. The class is itself an IMethodBodyVisitor whose callbacks record block and sequence
 * offsets in arrays that both passes and the header code read.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using System.Collections;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Binary.NativeStructures;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Buffers;
using System.Security.Cryptography;
using ExceptionHandlingClauseOptions = System.Reflection.ExceptionHandlingClauseOptions;

namespace PostSharp.Sdk.Binary
{
    internal class MethodBodyWriter : IMethodBodyVisitor
    {

        /// <summary>
        /// Pushed on block entry and popped on exit during the second pass; it remembers where the
        /// block started and whether a debug scope was opened for it, so only opened scopes get
        /// closed.
        /// </summary>
        private struct InstructionBlockContext
        {
            public readonly int StartOffset;
            public readonly bool CloseScope;
            public readonly InstructionBlock InstructionBlock;

            public InstructionBlockContext( int startOffset, bool closeScope, InstructionBlock instructionBlock )
            {
                this.CloseScope = closeScope;
                this.InstructionBlock = instructionBlock;
                this.StartOffset = startOffset;
            }

        }

        /// <summary>
        /// Taken from OptimizeForSize; it turns on the first pass, tiny headers, dropping
        /// unreferenced locals, and passing sequence offsets to the instruction writer.
        /// </summary>
        private readonly bool optimize;
        /// <summary>
        /// Maps old local ordinal to new ordinal, with -1 for a dropped local; null when every
        /// local is kept, which readers treat as the identity mapping.
        /// </summary>
        private int[] localVariableOrdinalMapping;
        /// <summary>
        /// These three arrays are indexed by sequence token and by block token and hold offsets
        /// relative to the first IL byte; the second pass overwrites the first pass's values as it
        /// goes.
        /// </summary>
        private readonly int[] instructionSequenceOffsets;
        private readonly int[] instructionBlockBeginOffsets;
        private readonly int[] instructionBlockEndOffsets;
        private BinaryInstructionWriter instructionWriter;
        private BufferWriter currentBufferWriter;
        private MetadataToken localVariableSignatureToken;
        /// <summary>
        /// Only touched in the second pass when a debug writer exists; enter and leave test the
        /// same condition, so pushes and pops stay paired.
        /// </summary>
        private readonly Stack<InstructionBlockContext> instructionBlockContexts = new Stack<InstructionBlockContext>();
        /// <summary>
        /// Appended when each handler block is left, so handlers appear in the order their handler
        /// blocks end.
        /// </summary>
        private readonly List<ExceptionHandler> exceptionHandlers = new List<ExceptionHandler>();
        private readonly MethodDefDeclaration method;
        private readonly MethodBodyDeclaration methodBody;
        private readonly ModuleWriter moduleWriter;
        /// <summary>
        /// Buffer offset of the first IL byte, subtracted by CurrentOffset; it is still 0 during
        /// the first pass, so first-pass offsets come straight from the scratch buffer.
        /// </summary>
        private long offsetBeforeInstructions;
        /// <summary>
        /// Gates every debug-writer call in the block callbacks, so the first pass emits no debug
        /// records.
        /// </summary>
        private bool inSecondPass;
        /// <summary>
        /// Makes OpenDebugMethodConditional run once and tells DoSecondPass whether a root scope
        /// and a method must be closed.
        /// </summary>
        private bool debugMethodOpened;

        /// <summary>
        /// Initializes a new <see cref="MethodBodyWriter"/>.
        /// </summary>
        /// <param name="method">The method of the body.</param>
        /// <param name="moduleWriter">The module writer.</param>
        public MethodBodyWriter( MethodDefDeclaration method, ModuleWriter moduleWriter )
        {
            this.method = method;
            this.methodBody = method.MethodBody;
            this.moduleWriter = moduleWriter;

            this.instructionSequenceOffsets = new int[methodBody.InstructionSequenceCount];
            this.instructionBlockBeginOffsets = new int[methodBody.InstructionBlockCount];
            this.instructionBlockEndOffsets = new int[methodBody.InstructionBlockCount];

            this.optimize = moduleWriter.Options.OptimizeForSize;
        }


        /// <summary>
        /// Writes the method body. The buffer writer must be open in
        /// read mode.
        /// </summary>
        /// <param name="bufferWriter">Writer on which the method body has to be written.</param>
        /// <returns>Offset of the method body.</returns>
        public unsafe int Write( BufferWriter bufferWriter )
        {
            int methodHeaderSize;

            // The tiny-header test needs the code size before any real bytes are written, hence
            // the extra pass.
            if (this.optimize)
            {
                // Do a first pass and see whether we can use a small header.

                int firstPassSize;
                LocalVariableReferenceVisitor localVariableReferenceVisitor;
                DoFirstPass( out localVariableReferenceVisitor, out firstPassSize );

                int variableCount;

                // Under PreserveOrdering the visitor is null here, and every local is kept.
                this.InspectLocalVariableReferences( localVariableReferenceVisitor, out variableCount );

                // Tiny headers hold no locals, no handlers, a max stack of at most 8 and a code
                // size below 64: a 63-byte body with no locals qualifies, a 64-byte one gets a fat
                // header. exceptionHandlers was filled by the first pass.
                if (variableCount == 0 &&
                    firstPassSize < 64 &&
                    this.methodBody.MaxStack <= 8 &&
                    this.exceptionHandlers.Count == 0)
                {
                    // We can use a tiny header.
                    methodHeaderSize = sizeof(CorMethodHeaderTiny);
                }
                else
                {
                    methodHeaderSize = sizeof(CorMethodHeaderFat);
                    // Fat headers start on a 4-byte boundary; tiny ones need no padding.
                    bufferWriter.Align(4);
                }
            }
            else
            {
                int variableCount;

                // Without optimization the header is always fat and, because a null visitor is
                // passed, every local is kept and the mapping ends up null.
                methodHeaderSize = sizeof(CorMethodHeaderFat);
                bufferWriter.Align(4);

                this.InspectLocalVariableReferences(null, out variableCount );
            }

            // The header's location is taken now but filled only after the code is written, since
            // its fields depend on the code size and handler offsets.
            void* methodHeaderAddress = bufferWriter.GetAddress(methodHeaderSize);

            // Read before DoSecondPass moves past the header space, so the returned offset is that
            // of the header.
            int result = bufferWriter.Offset;

            uint codeSize = DoSecondPass(bufferWriter, this.localVariableOrdinalMapping, methodHeaderSize );

            this.WriteHeaders(bufferWriter, methodHeaderAddress, methodHeaderSize, codeSize);

            return result;
        }




        /// <summary>
        /// Writes the body once into a scratch buffer with this class as a visitor plus optional
        /// helpers, so the callbacks record offsets and handlers while the size is measured. The
        /// reference visitor is skipped under PreserveOrdering, leaving the out value null; the
        /// max-stack visitor runs only when MaxStack is -1, and its result is stored back on the
        /// body afterwards.
        /// </summary>
        void DoFirstPass( out LocalVariableReferenceVisitor localVariableReferenceVisitor, out int firstPassSize )
        {
            List<IMethodBodyVisitor> visitors = new List<IMethodBodyVisitor> { this };

            if (!this.moduleWriter.Options.PreserveOrdering)
            {
                localVariableReferenceVisitor = new LocalVariableReferenceVisitor( this.methodBody );
                visitors.Add( localVariableReferenceVisitor );
            }
            else
            {
                localVariableReferenceVisitor = null;
            }

            // compute the max-stack if necessary
            MaxStackComputationVisitor maxStackComputationVisitor;
            if (this.methodBody.MaxStack == -1)
            {
                maxStackComputationVisitor = new MaxStackComputationVisitor( this.methodBody );
                visitors.Add( maxStackComputationVisitor );
            }
            else
            {
                maxStackComputationVisitor = null;
            }

            using (SegmentedBufferWriter tmpBufferWriter = new SegmentedBufferWriter())
            {
                // Bound to the scratch buffer; the arguments that DoSecondPass fills with sequence
                // offsets and the local mapping are null here.
                this.instructionWriter = new BinaryInstructionWriter(
                    this.method,
                    this.moduleWriter,
                    tmpBufferWriter,
                    true,
                    null,
                    null
                    );

                // CurrentOffset reads currentBufferWriter, so it must point at the scratch buffer
                // during the visit; it is cleared afterwards along with the writer.
                this.currentBufferWriter = tmpBufferWriter;
                this.methodBody.Visit( visitors.ToArray() );
                firstPassSize = tmpBufferWriter.Offset;
                this.instructionWriter = null;
                this.currentBufferWriter = null;
            }

            if (maxStackComputationVisitor != null)
                this.methodBody.MaxStack = maxStackComputationVisitor.MaxStack;

        }



        /// <summary>
        /// Write the method header before the current (write) position.
        /// </summary>
        /// <param name="bufferWriter">The buffer writer.</param>
        /// <param name="methodHeader">Address of the method header that needs to be filled.</param>
        /// <param name="methodHeaderSize">A buffer where the header will be written.</param>
        /// <param name="codeSize">Code size.</param>
        unsafe void WriteHeaders( BufferWriter bufferWriter, void* methodHeader, int methodHeaderSize, uint codeSize )
        {
            // We have written the method code, we can now add the method body headers.

            bool requiresFatExceptionHandlerHeader = this.RequireFatExceptionHandlerHeader();
          
            // The header size chosen in Write decides the format; a tiny header holds only flags
            // and code size.
            if (methodHeaderSize == sizeof(CorMethodHeaderTiny))
            {
                // We write a tiny header.
                CorMethodHeaderTiny* tinyMethodHeader = (CorMethodHeaderTiny*)methodHeader;
                tinyMethodHeader->Flags = CorMethodFlags.TinyFormat;
                tinyMethodHeader->CodeSize = codeSize;
            }
            else
            {
                CorMethodHeaderFat* fatMethodHeader = (CorMethodHeaderFat*)methodHeader;

                // We write a fat header.
                CorMethodFlags flags = CorMethodFlags.FatFormat;
                // InitLocals asks the runtime to zero locals; MoreSections announces the exception
                // section that follows the code.
                if (this.methodBody.InitLocalVariables)
                    flags |= CorMethodFlags.InitLocals;
                if (this.exceptionHandlers.Count > 0)
                    flags |= CorMethodFlags.MoreSections;

                fatMethodHeader->Flags = flags;
                fatMethodHeader->CodeSize = codeSize;
                fatMethodHeader->MaxStack = (ushort)this.methodBody.MaxStack;
                // StructureSize counts 4-byte units, so the byte size is shifted right by 2.
                fatMethodHeader->StructureSize = sizeof(CorMethodHeaderFat) >> 2;
                // Set by InspectLocalVariableReferences, which therefore must run before this.
                fatMethodHeader->LocalVarSigTok = localVariableSignatureToken.Value;

                // Write the exception hanlders.
                bufferWriter.Reserve( sizeof(CorMethodSectionFat) + this.exceptionHandlers.Count * (sizeof(CorExceptionHandlingClauseFat) + 4) );

                // Extra sections must start on a 4-byte boundary after the code, hence the
                // alignment before the section header.
                if (this.exceptionHandlers.Count > 0)
                {
                    bufferWriter.Align( sizeof( int ) );

                    // The fat or small choice applies to the section header and every clause
                    // alike, and was made before any of them was written.
                    if (requiresFatExceptionHandlerHeader)
                    {
                        CorMethodSectionFat* sectionHeader = (CorMethodSectionFat*)bufferWriter.Move(sizeof (CorMethodSectionFat));
                        sectionHeader->Flags = CorMethodSectionFlags.FatFormat |
                                               CorMethodSectionFlags.ExceptionHandlingTable;
                        sectionHeader->Size = (uint) (this.exceptionHandlers.Count*
                                                      sizeof (CorExceptionHandlingClauseFat) +
                                                      sizeof (CorMethodSectionFat));
                    }
                    else
                    {
                        // Size covers the section header plus all clauses;
                        // RequireFatExceptionHandlerHeader guarantees the small total fits in the
                        // one-byte field.
                        CorMethodSectionSmall* sectionHeader = (CorMethodSectionSmall*)bufferWriter.Move(sizeof (CorMethodSectionSmall));
                        sectionHeader->Flags = CorMethodSectionFlags.ExceptionHandlingTable;
                        sectionHeader->Size = (byte) (this.exceptionHandlers.Count*
                                                      sizeof (CorExceptionHandlingClauseSmall) +
                                                      sizeof (CorMethodSectionSmall));
                    }

                    foreach (ExceptionHandler exceptionHandler in this.exceptionHandlers)
                    {
                        int tryOffset, tryLength, handlerOffset, handlerLength, filterOffset;

                        // Offsets and lengths come from block offsets recorded in the second pass,
                        // relative to the first IL byte.
                        this.GetExceptionHandlerData( exceptionHandler, out tryOffset, out tryLength,
                                                     out handlerOffset, out handlerLength, out filterOffset );

                        if (requiresFatExceptionHandlerHeader)
                        {
                            CorExceptionHandlingClauseFat* exceptionRegionHeader = (CorExceptionHandlingClauseFat*)bufferWriter.Move(sizeof (CorExceptionHandlingClauseFat));


                            exceptionRegionHeader->TryOffset = (uint) tryOffset;
                            exceptionRegionHeader->TryLength = (uint) tryLength;
                            exceptionRegionHeader->HandlerOffset = (uint) handlerOffset;
                            exceptionRegionHeader->HandlerLength = (uint) handlerLength;
                            exceptionRegionHeader->Flags = (uint) exceptionHandler.Options;
                            exceptionRegionHeader->FilterOffset = (uint) filterOffset;

                            // Only typed catch clauses carry a class token, mapped through
                            // moduleWriter.GetMappedType; filter, finally and fault clauses leave
                            // it unset.
                            if (exceptionHandler.Options == ExceptionHandlingClauseOptions.Clause)
                            {
                                exceptionRegionHeader->ClassToken =
                                    this.moduleWriter.GetMappedType( this.method.Module.GetType( exceptionHandler.CatchType ) ).Value;
                            }
                        }
                        else
                        {
                            CorExceptionHandlingClauseSmall* exceptionRegionHeader = (CorExceptionHandlingClauseSmall*)bufferWriter.Move(sizeof (CorExceptionHandlingClauseSmall));

                            // These narrowing casts keep their values because the small form is
                            // chosen only when offsets fit in 16 bits and lengths in 8 bits.
                            exceptionRegionHeader->TryOffset = (ushort) tryOffset;
                            exceptionRegionHeader->TryLength = (byte) tryLength;
                            exceptionRegionHeader->HandlerOffset = (ushort) handlerOffset;
                            exceptionRegionHeader->HandlerLength = (byte) handlerLength;
                            exceptionRegionHeader->Flags = (ushort) exceptionHandler.Options;

                            exceptionRegionHeader->FilterOffset = (uint) filterOffset;

                            if (exceptionHandler.Options == ExceptionHandlingClauseOptions.Clause)
                            {
                                exceptionRegionHeader->ClassToken =
                                    this.moduleWriter.GetMappedType( this.method.Module.GetType( exceptionHandler.CatchType ) ).Value;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the compact local list: each kept ordinal gets the next new ordinal and adds its
        /// type to the signature, while a dropped one maps to -1. With locals 0, 1, 2 where only 1
        /// is unreferenced, the mapping is [0, -1, 1] and variableCount is 2. A null visitor keeps
        /// all locals.
        /// </summary>
        unsafe void InspectLocalVariableReferences( LocalVariableReferenceVisitor localVariableReferenceVisitor, out int variableCount )
        {
            variableCount = 0;
            this.localVariableOrdinalMapping = new int[this.methodBody.LocalVariableMaxOrdinal];
            bool ordinalHasMapping = true;
            List<ITypeSignature> localVariableTypes
                = new List<ITypeSignature>( this.localVariableOrdinalMapping.Length );

            for (int currentOrdinal = 0; currentOrdinal < this.localVariableOrdinalMapping.Length; currentOrdinal++)
            {
                if (localVariableReferenceVisitor == null || localVariableReferenceVisitor.LocalVariableHasReference[currentOrdinal])
                {
                    this.localVariableOrdinalMapping[currentOrdinal] = variableCount;
                    localVariableTypes.Add( this.methodBody.GetLocalVariable( currentOrdinal ).Type );
                    variableCount++;
                }
                else
                {
                    this.localVariableOrdinalMapping[currentOrdinal] = -1;
                    ordinalHasMapping = false;
                }

            }

            // If no local was dropped the mapping is the identity, and null stands for that in
            // every later use.
            if (ordinalHasMapping)
            {
                // Preserve memory when no mapping is needed.
                this.localVariableOrdinalMapping = null;
            }

            // The token is requested even when the list is empty; the tiny-header test uses
            // variableCount, not this token.
            this.localVariableSignatureToken = moduleWriter.GetLocalVariableSignatureToken( localVariableTypes );
        }


        /// <summary>
        /// Opens the debug method and its root scope at offset 0 on first need. It passes the
        /// current ordinal mapping, so it must run after InspectLocalVariableReferences. Without a
        /// debug writer nothing happens and debugMethodOpened stays false.
        /// </summary>
        private void OpenDebugMethodConditional()
        {
            if ( debugMethodOpened ) return;

            if (this.moduleWriter.DebugWriter != null)
            {
                this.moduleWriter.DebugWriter.OpenMethod( this.method, this.localVariableOrdinalMapping );
                this.moduleWriter.DebugWriter.OpenScope( this.methodBody.RootInstructionBlock, 0 );
                debugMethodOpened = true;
            }
        }

        /// <summary>
        /// Opens a debug scope for a nested block, opening the method first if needed. The root
        /// block is skipped because its scope is opened with the method; scopeOpened then stays
        /// false, so LeaveInstructionBlock does not close it and DoSecondPass closes it at the code
        /// size.
        /// </summary>
        private void OpenDebugScopeConditional( int offset, InstructionBlock instructionBlock, ref bool scopeOpened )
        {
            if (scopeOpened )
                return; // The scope is already open. Nothing to do.

            this.OpenDebugMethodConditional();

            if (this.moduleWriter.DebugWriter != null)
            {
                if ( instructionBlock.ParentBlock != null )
                {
                    // The outermost scoper (starting at 0) and covering the method body has already been
                    // open firectly by the method.
                   this.moduleWriter.DebugWriter.OpenScope( instructionBlock, offset );
                    scopeOpened = true;
                }
            }
        }


        /// <summary>
        /// Serializes the method body into the buffer writer.
        /// </summary>
        /// <param name="bufferWriter">Buffer writer. It must not be open for writing.</param>
        /// <param name="localVariableOrdinalMapping">Mapping between local variable ordinals and
        /// the actual ordional if unused local variables are removed. This array represents
        /// an immutable mapping from the actual local variable ordinal to the new ordinal.
        /// The mapping can be <c>null</c> if all the local variable ordinals have a
        /// mapping. The ordinals are lost if <see cref="ModuleWriterOptions.PreserveOrdering"/>
        /// is off.
        /// </param>
        /// <param name="methodHeaderSize">Size of the method header.</param>
        unsafe  uint DoSecondPass( BufferWriter bufferWriter, int[] localVariableOrdinalMapping, int methodHeaderSize )
        {
            // Enables the debug work in the block callbacks for this pass.
            this.inSecondPass = true;
            List<IMethodBodyVisitor> visitors = new List<IMethodBodyVisitor> { this };
            

            // Write the empty method header.
            bufferWriter.Move(methodHeaderSize);

            // Block, sequence and handler offsets are measured from here, just after the header
            // space.
            this.offsetBeforeInstructions = bufferWriter.Offset;

            currentBufferWriter = bufferWriter;

          
            // LeaveInstructionBlock appends handlers again in this pass; keeping the first-pass
            // entries would list each handler twice.
            this.exceptionHandlers.Clear();
            // With optimize the writer gets the sequence-offset array, which holds first-pass
            // values and is overwritten as this pass enters each sequence.
            this.instructionWriter = new BinaryInstructionWriter(
                this.method,
                this.moduleWriter,
                bufferWriter,
                false,
                this.optimize ? this.instructionSequenceOffsets : null,
                localVariableOrdinalMapping
                );
            this.methodBody.Visit( visitors.ToArray() );
            // Code size is the bytes written since offsetBeforeInstructions; branch fixups then
            // patch targets using the final sequence offsets.
            uint codeSize = (uint) (bufferWriter.Offset - this.offsetBeforeInstructions);

            // Fix branching instructions
            this.instructionWriter.FixBranchingInstructions( this.instructionSequenceOffsets, (int)codeSize );

            if (moduleWriter.DebugWriter != null)
            {
                bool hasSymbolSequencePoints = this.instructionWriter.HasSymbolSequencePoints();
                bool hasAsyncSteppingInfo = this.instructionWriter.HasAsyncSteppingInfo();

                // A debug method is opened even without local scopes when there are sequence
                // points, async stepping data, state-machine links, custom debug info or null
                // hoisted fields, since these are written inside an open method.
                if ( hasSymbolSequencePoints || hasAsyncSteppingInfo 
                    || this.methodBody.StateMachineMoveNextMethod != null || this.methodBody.StateMachineKickoffMethod != null 
                    || this.methodBody.CustomDebuggingInformation != null || this.methodBody.HasNullStateMachineFields )
                {
                    this.OpenDebugMethodConditional();
                }

                // The root scope spans the whole code, so it closes at codeSize.
                if (this.debugMethodOpened)
                {
                    this.moduleWriter.DebugWriter.CloseScope( this.methodBody.RootInstructionBlock, (int) codeSize );
                }

                if (hasSymbolSequencePoints)
                    this.instructionWriter.WriteSymbolSequencePoints();

                if (hasAsyncSteppingInfo)
                    this.instructionWriter.WriteAsyncSteppingInfo();

                // Hoisted fields listed as null are declared with an empty 0 to 0 range.
                if (this.methodBody.HasNullStateMachineFields)
                    foreach ( int nullField in this.methodBody.NullStateMachineFields )
                    {
                        this.moduleWriter.DebugWriter.DefineStateMachineHoistedLocalScope( nullField, 0, 0 );
                    }

                // Closed last, after every record for this method has been written.
                if (this.debugMethodOpened)
                    this.moduleWriter.DebugWriter.CloseMethod();
            }
            return codeSize;
        }



        /// <summary>
        /// Chooses the fat exception section when any clause exceeds the small limits or the whole
        /// small section would exceed 255 bytes. For example, a try block starting at 70000 (over
        /// 65535) or a handler 300 bytes long (over 255) forces the fat form for every clause.
        /// </summary>
        unsafe bool RequireFatExceptionHandlerHeader()
        {
            bool requiresBigHeader = false;
            if (this.exceptionHandlers.Count > 0)
            {
                foreach (ExceptionHandler exceptionHandler in this.exceptionHandlers)
                {
                    int tryOffset, tryLength, handlerOffset, handlerLength, filterOffset;

                    this.GetExceptionHandlerData( exceptionHandler, out tryOffset, out tryLength,
                                                 out handlerOffset, out handlerLength, out filterOffset );

                    bool needsFatClause =
                        tryOffset > ushort.MaxValue ||
                        tryLength > byte.MaxValue ||
                        handlerOffset > ushort.MaxValue ||
                        handlerLength > byte.MaxValue;

                    if (needsFatClause) requiresBigHeader = true;
                }

                // The small section's size field is one byte, so header plus all clauses must stay
                // within 255.
                int total = sizeof (CorMethodSectionSmall) + this.exceptionHandlers.Count*sizeof (CorExceptionHandlingClauseSmall);

                if (!requiresBigHeader && total > byte.MaxValue)
                    requiresBigHeader = true;
            }
            return requiresBigHeader;
        }

        /// <summary>
        /// Turns recorded block offsets into clause data, indexed by block token: a try block
        /// entered at 10 and left at 30 gives tryOffset 10 and tryLength 20. The filter offset is
        /// the filter block's start, or 0 when there is no filter.
        /// </summary>
        void GetExceptionHandlerData( ExceptionHandler exceptionHandler, out int tryOffset,
                                     out int tryLenght, out int handlerOffset, out int handlerLenght, out int filterOffset )
        {
            tryOffset = this.instructionBlockBeginOffsets[exceptionHandler.TryBlock.Token];
            tryLenght = this.instructionBlockEndOffsets[exceptionHandler.TryBlock.Token] - tryOffset;

            handlerOffset = this.instructionBlockBeginOffsets[exceptionHandler.HandlerBlock.Token];
            handlerLenght = this.instructionBlockEndOffsets[exceptionHandler.HandlerBlock.Token] - handlerOffset;

            if (exceptionHandler.FilterBlock != null)
            {
                filterOffset = this.instructionBlockBeginOffsets[exceptionHandler.FilterBlock.Token];
            }
            else
            {
                filterOffset = 0;
            }
        }

        #region IMethodBodyVisitor Members

        /// <summary>
        /// Records the block start in both passes. In the second pass with a debug writer it opens
        /// a scope only for blocks with live local symbols, constants or custom debugging info, but
        /// always pushes a context so LeaveInstructionBlock can pop under the same condition.
        /// </summary>
        void IMethodBodyVisitor.EnterInstructionBlock( InstructionBlock instructionBlock )
        {
            this.instructionBlockBeginOffsets[instructionBlock.Token] = this.CurrentOffset;

            IDebugWriter debugWriter = moduleWriter.DebugWriter;
            if ( this.inSecondPass && debugWriter != null )
            {
                int startOffset = this.instructionBlockBeginOffsets[instructionBlock.Token];

                bool scopeOpened = false;
                if ( this.HasLiveLocalVariableSymbols( instructionBlock ) 
                    || instructionBlock.LocalConstantSymbolCount > 0 
                    || instructionBlock.CustomDebuggingInformation != null )
                {
                    this.OpenDebugScopeConditional( startOffset, instructionBlock, ref scopeOpened );
                }

                this.instructionBlockContexts.Push( new InstructionBlockContext( startOffset, scopeOpened, instructionBlock ) );

                // An async catch handler needs the debug method open and its start offset passed
                // to the instruction writer.
                if (instructionBlock.IsAsyncCatchHandler)
                {
                    this.OpenDebugMethodConditional();
                    this.instructionWriter.SetAsyncCatchHandlerOffset( startOffset );
                }
            }
        }

        /// <summary>
        /// A symbol counts only if its local survives the mapping, and every local survives when
        /// the mapping is null; a block whose locals were all dropped gets no scope for them.
        /// </summary>
        private bool HasLiveLocalVariableSymbols( InstructionBlock instructionBlock )
        {
            if ( !instructionBlock.HasLocalVariableSymbols ) return false;

            foreach ( LocalVariableSymbol localVariableSymbol in instructionBlock.LocalVariableSymbols )
            {
                int ordinal = localVariableSymbol.LocalVariable.Ordinal;
                if ( this.localVariableOrdinalMapping != null )
                    ordinal = localVariableOrdinalMapping[ordinal];
                if ( ordinal != -1 ) return true;
            }

            return false;
        }


        /// <summary>
        /// Mirrors EnterInstructionBlock: the end offset is recorded in both passes, debug records
        /// only in the second.
        /// </summary>
        void IMethodBodyVisitor.LeaveInstructionBlock( InstructionBlock instructionBlock )
        {
            this.instructionBlockEndOffsets[instructionBlock.Token] = this.CurrentOffset;

            IDebugWriter debugWriter = moduleWriter.DebugWriter;
            if ( this.inSecondPass && debugWriter != null )
            {
                InstructionBlockContext instrBlockContext = this.instructionBlockContexts.Pop();

                // Each hoisted state-machine field is scoped to this block's begin-to-end range,
                // so a block from 12 to 40 yields the range 12 to 40.
                if ( instructionBlock.HasStateMachineFields )
                {
                    this.OpenDebugMethodConditional();
                    foreach ( int fieldPosition in instructionBlock.StateMachineFields )
                    {
                        debugWriter.DefineStateMachineHoistedLocalScope(
                            fieldPosition,
                            this.instructionBlockBeginOffsets[instructionBlock.Token],
                            this.CurrentOffset );
                    }
                }

                if (instrBlockContext.CloseScope)
                {
                    debugWriter.CloseScope( instructionBlock, this.CurrentOffset );
                }
            }

            // A handler is recorded when its handler block is left, not its try or filter block,
            // so it is added once per pass.
            if (instructionBlock.IsExceptionHandler &&
                instructionBlock == instructionBlock.ParentExceptionHandler.HandlerBlock)
                this.exceptionHandlers.Add( instructionBlock.ParentExceptionHandler );
        }

        /// <summary>
        /// Offset relative to the first IL byte; valid only while currentBufferWriter is set during
        /// a pass.
        /// </summary>
        int CurrentOffset { get { return (int) (this.currentBufferWriter.Offset - this.offsetBeforeInstructions); } }

        void IMethodBodyVisitor.EnterInstructionSequence( InstructionSequence instructionSequence )
        {
            // FixBranchingInstructions resolves targets through these per-sequence offsets.
            this.instructionSequenceOffsets[instructionSequence.Token] = this.CurrentOffset;
        }

        void IMethodBodyVisitor.LeaveInstructionSequence( InstructionSequence instructionSequence )
        {
        }

        void IMethodBodyVisitor.VisitInstruction( InstructionReader instructionReader )
        {
            // The instruction serializes itself through this pass's writer, which decides the
            // destination buffer and receives the local mapping.
            instructionReader.CurrentInstruction.Write( this.instructionWriter );
        }
        #endregion

    }
}
