/*
 * Rebuilds the block and sequence structure of a method body from its IL bytes and debugging
 * scopes. The static entry point creates a reader, which attaches a fresh body to the method and
 * reports problems to the method's module. Lexical scopes are mapped recursively onto instruction
 * blocks: each range is snapped to instruction and block boundaries, its deepest containing block
 * is found, and blocks are split, wrapped or reused so that a block covers the range exactly and
 * can carry the scope's local variable and constant symbols. Branch targets, the offsets after
 * branch, return and throw instructions, and block starts are then marked in a shared bit array.
 * Leaf blocks are cut into instruction sequences at those marks, so the blocks must already exist
 * before sequences are built.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace PostSharp.Sdk.Binary
{
    internal partial class MethodBodyReader
    {
        /// <summary>
        /// One bit per IL byte offset, set where a new instruction sequence must start; allocated
        /// in BuildInstructionSequences with one bit per byte of the original instructions.
        /// </summary>
        private BitArray branchPoints;
        /// <summary>
        /// The body created in the constructor and assigned to methodDef; blocks, sequences and
        /// local variables are all resolved against it.
        /// </summary>
        private readonly MethodBodyDeclaration methodBody;
        private readonly MethodDefDeclaration methodDef;
        /// <summary>
        /// The method's module; scopes or symbols that cannot be mapped are reported here and
        /// reading continues instead of failing.
        /// </summary>
        private readonly IDebugRecoverableErrorObserver errorObserver;

        /// <summary>
        /// Throwing form of GetBlock: the error code is discarded and any null result becomes a
        /// BadImageFormatException.
        /// </summary>
        private static InstructionBlock GetBlock( InstructionBlock parent, int start, int end )
        {
            GetBlockErrorCode errorCode;

            var block = GetBlock( parent, start, end, out errorCode );

            if (block == null)
            {
                throw new BadImageFormatException();
            }

            return block;
        }

        /// <summary>
        /// Returns a block under parent covering exactly [start, end). It reuses a block that
        /// already matches, wraps and splits the children of a container that has children, or
        /// splits a leaf container into up to three pieces. Returns null with CannotSplitChildBlock
        /// when a partially overlapped child carries handlers, children or symbols.
        /// </summary>
        private static InstructionBlock GetBlock( InstructionBlock parent, int start, int end, out GetBlockErrorCode errorCode )
        {
            // FindDirectContainer is called in its throwing mode here, so a range lying outside
            // parent raises ArgumentException instead of yielding an error code.
            var containerBlock = FindDirectContainer( parent, start, end, out errorCode );

            if (containerBlock == null)
                return null;

            // The container block is exactly the requested block.

            if (containerBlock.StartOffset == start && containerBlock.EndOffset == end)
            {
                errorCode = GetBlockErrorCode.Success;
                return containerBlock;
            }

            // The container block does not match the block we want to create.
            // We have to destroy the container block in such a way the new block fits.

            if (containerBlock.HasChildrenBlocks)
            {
                // The current block has children blocks.

                // checks that no children block intersects the new block, i.e. those which are partially contained.
                // these are not supported.

                {
                    // First pass: fail before changing anything if a child that only partly
                    // overlaps the range carries handlers, children, symbols or belongs to an
                    // exception handler, since such a child must not be cut.
                    InstructionBlock childBlock = containerBlock.FirstChildBlock;
                    while (childBlock != null)
                    {
                        InstructionBlockRelation relation = childBlock.Compares( start, end );
                        if ((relation != InstructionBlockRelation.IsContained) && (relation == InstructionBlockRelation.Intersects))
                        {
                            if ( childBlock.HasExceptionHandlers || childBlock.HasChildrenBlocks ||
                                 childBlock.HasLocalVariableSymbols || childBlock.HasLocalConstantSymbols ||
                                 childBlock.ParentExceptionHandler != null)
                            {
                                errorCode = GetBlockErrorCode.CannotSplitChildBlock;
                                return null;
                            }
                        }

                        childBlock = childBlock.NextSiblingBlock;
                    }
                }

                // we go on with the new block.


                //  here we know that no children blocks intersect our new block.

                // search for all blocks contained in the new block and move them inside the block

                InstructionBlock newContainerBlock = null;
                // Second pass walks the children in offset order; newContainerBlock stays null
                // until the first child overlapping the range is reached.
                InstructionBlock currentBlock = containerBlock.FirstChildBlock;
                InstructionBlock nextBlock = null;

                while (currentBlock != null)
                {
                    // Children are ordered by offset, so a child starting at or after end and
                    // every later sibling lies outside the new block.
                    if (currentBlock.StartOffset >= end)
                        break;

                    if (newContainerBlock == null)
                    {
                        // The next sibling is captured before the current child is moved or
                        // deleted, because either would change its links.
                        nextBlock = currentBlock.NextSiblingBlock;
                        // Children ending at or before start lie wholly before the range and are
                        // skipped. Example: children 0-5, 5-12 and 12-20 with a request for 7-15:
                        // child 0-5 is skipped, 5-12 becomes 5-7 plus 7-12 moved into the new
                        // block, and 12-20 becomes 12-15 inside the block plus 15-20 after it.
                        if (currentBlock.EndOffset > start)
                        {
                            if (currentBlock.StartOffset != start)
                            {
                                // the child does not start precisely at the block to be created, just after.

                                if ( !currentBlock.HasExceptionHandlers && !currentBlock.HasChildrenBlocks &&
                                     !currentBlock.HasLocalVariableSymbols && !currentBlock.HasLocalConstantSymbols &&
                                     currentBlock.ParentBlock != null && currentBlock.ParentExceptionHandler == null)
                                {
                                    // The current child has no children, but the new block is contained into it.
                                    // So we split the child and continue.

                                    newContainerBlock = parent.MethodBody.CreateInstructionBlock( start, end );
                                    // The new block is inserted right after the child being split,
                                    // so offset order among siblings is kept once that child is
                                    // deleted.
                                    containerBlock.AddChildBlock( newContainerBlock, NodePosition.After, currentBlock );

                                    InstructionBlock[] splittedBlocks;
                                    InstructionBlock blockToMove;
                                    // Splitting from start to the child's own end yields at most
                                    // two pieces: slot 0 is the part before start and slot 1 is
                                    // the part inside the new block.
                                    SplitBlock( currentBlock, start, currentBlock.EndOffset, out splittedBlocks, out blockToMove );

                                    containerBlock.AddChildBlock( splittedBlocks[0], NodePosition.After, currentBlock );
                                    newContainerBlock.AddChildBlock( splittedBlocks[1], NodePosition.After, null );
                                    // The original child is removed only after both of its pieces
                                    // are in place.
                                    currentBlock.Delete();
                                }
                                else
                                {
                                    // The current child block cannot be split.

                                    throw new AssertionFailedException();
                                }
                            }
                            else
                            {
                                // The current child has exactly the same start.
                                // So we move directly the current block as a new node.

                                newContainerBlock = parent.MethodBody.CreateInstructionBlock( start, end );
                                containerBlock.AddChildBlock( newContainerBlock, NodePosition.After, currentBlock );
                                // A child starting exactly at start is moved whole to become the
                                // first child of the new block.
                                newContainerBlock.MoveInstructionBlock( currentBlock, NodePosition.Before, null );
                            }
                        }
                    }
                    else
                    {
                        // we add children blocks to the new block until we find one which ends after the new block.

                        if (currentBlock.EndOffset <= end)
                        {
                            // The child block is contained into the new block.
                            // It can be simply moved.

                            newContainerBlock.MoveInstructionBlock( currentBlock, NodePosition.After, null );

                            // A moved child ending exactly at end completes the new block, so the
                            // walk stops.
                            if (currentBlock.EndOffset == end)
                                break;

                            // After the move the next unprocessed child is the sibling that now
                            // follows the new block in the container.
                            nextBlock = newContainerBlock.NextSiblingBlock;
                        }
                        else
                        {
                            // the child block overlaps with the current block.
                            // we have to split it to make it fit, if possible.

                            if (!currentBlock.HasExceptionHandlers
                                 && !currentBlock.HasChildrenBlocks && !currentBlock.HasLocalVariableSymbols
                                 && !currentBlock.HasLocalConstantSymbols
                                 && currentBlock.ParentBlock != null && currentBlock.ParentExceptionHandler == null)
                            {
                                InstructionBlock[] splittedBlocks;
                                InstructionBlock blockToMove;
                                // The split starts at the child's own start, so slot 0 holds the
                                // part up to end, which goes into the new block, and slot 1 holds
                                // the remainder, which stays in the container after the new block.
                                SplitBlock( currentBlock, currentBlock.StartOffset, end, out splittedBlocks, out blockToMove );

                                newContainerBlock.AddChildBlock( splittedBlocks[0], NodePosition.After, null );
                                containerBlock.AddChildBlock( splittedBlocks[1], NodePosition.After, newContainerBlock );
                                currentBlock.Delete();
                                // The remainder lies past end, so no further child can belong to
                                // the new block.
                                break;
                            }
                            else
                            {
                                // A child that reaches past end but cannot be split ends the whole
                                // operation with an AssertionFailedException rather than an error
                                // code.
                                throw new AssertionFailedException();
                            }
                        }
                    }
                    currentBlock = nextBlock;
                }

                errorCode = GetBlockErrorCode.Success;
                return newContainerBlock;
            }
            else
            {
                InstructionBlock blockToMove;
                // Leaf container: a plain block with a parent is replaced in that parent by its
                // pieces. Example: container 10-30 and request 14-22 give siblings 10-14, 14-22
                // and 22-30.
                if ( !containerBlock.HasExceptionHandlers && !containerBlock.HasChildrenBlocks &&
                     !containerBlock.HasLocalVariableSymbols && !containerBlock.HasLocalConstantSymbols &&
                     !containerBlock.HasStateMachineFields && !containerBlock.HasLocalConstantSymbols &&
                     containerBlock.ParentBlock != null && containerBlock.ParentExceptionHandler == null)
                {
                    InstructionBlock[] splittedBlocks;
                    SplitBlock( containerBlock, start, end, out splittedBlocks, out blockToMove );
                    containerBlock.ParentBlock.AddChildBlock( splittedBlocks[0], NodePosition.After, containerBlock );
                    containerBlock.ParentBlock.AddChildBlock( splittedBlocks[1], NodePosition.After, splittedBlocks[0] );

                    if (splittedBlocks[2] != null)
                        containerBlock.ParentBlock.AddChildBlock( splittedBlocks[2], NodePosition.After, splittedBlocks[1] );

                    // The original leaf is removed once its pieces are attached in order after it.
                    containerBlock.Delete();
                }
                else
                {
                    // If the current block cannot be split, the split parts are added as children of the current block.

                    InstructionBlock[] splittedBlocks;
                    // A leaf that holds symbols, handlers or state machine fields, or has no
                    // parent, is kept, and its pieces become its children instead.
                    SplitBlock( containerBlock, start, end, out splittedBlocks, out blockToMove );
                    containerBlock.AddChildBlock( splittedBlocks[0], NodePosition.Before, null );
                    containerBlock.AddChildBlock( splittedBlocks[1], NodePosition.After, null );
                    if (splittedBlocks[2] != null)
                        containerBlock.AddChildBlock( splittedBlocks[2], NodePosition.After, null );
                }


                errorCode = GetBlockErrorCode.Success;
                // blockToMove is the middle piece created by SplitBlock, which covers exactly
                // [start, end).
                return blockToMove;
            }
        }

        /// <summary>
        /// Creates, without attaching them, the blocks for the parts of parent before start,
        /// between start and end, and after end. Pieces that exist are packed from slot 0. Example:
        /// parent 10-30 split at 10-22 gives slot 0 = 10-22, slot 1 = 22-30 and slot 2 = null. The
        /// caller must attach the pieces and delete parent.
        /// </summary>
        private static void SplitBlock( InstructionBlock parent, int start, int end, out InstructionBlock[] splittedBlocks, out InstructionBlock childBlock )
        {
            splittedBlocks = new InstructionBlock[3];

            // An exact match creates nothing and returns parent itself as both the only piece and
            // the middle block.
            if (parent.StartOffset == start && parent.EndOffset == end)
            {
                splittedBlocks[0] = parent;
                childBlock = parent;
                return;
            }

            int i = 0;
            if (start > parent.StartOffset)
            {
                splittedBlocks[0] = parent.MethodBody.CreateInstructionBlock( parent.StartOffset, start );
                i++;
            }

            childBlock = parent.MethodBody.CreateInstructionBlock( start, end );
            splittedBlocks[i] = childBlock;
            i++;

            if (end < parent.EndOffset)
                splittedBlocks[i] = parent.MethodBody.CreateInstructionBlock( end, parent.EndOffset );
        }

        private enum GetBlockErrorCode
        {
            Success,
            CannotSplitChildBlock,
            /// <summary>
            /// Only produced when FindDirectContainer runs with throwing set to false.
            /// </summary>
            NotContainedInParentBlock
        }

        /// <summary>
        /// Finds the instruction block closest to a code scope.
        /// </summary>
        private static InstructionBlock FindDirectContainer( InstructionBlock parent, int start, int end, out GetBlockErrorCode errorCode, bool throwing = true )
        {
            // Guards the recursive search, which assumes the range lies within parent.
            InstructionBlockRelation relation = parent.Compares( start, end );
            if ((relation & InstructionBlockRelation.ContainsOrEqualsMask) == 0)
            {
                if( throwing)
                {
                    throw new ArgumentException( "The block given in parameter should be contained in the current block." );
                }
                else
                {
                    errorCode = GetBlockErrorCode.NotContainedInParentBlock;
                    return null;
                }
            }

            return InternalFindDirectContainer( parent, start, end, out errorCode );
        }

        /// <summary>
        /// Descends to the deepest block whose range contains [start, end). parent is returned when
        /// the range falls in gaps between children or fully covers some of them.
        /// </summary>
        private static InstructionBlock InternalFindDirectContainer( InstructionBlock parent, int start, int end, out GetBlockErrorCode errorCode )
        {
            InstructionBlock child = parent.FirstChildBlock;
            while (child != null)
            {
                InstructionBlockRelation relation = child.Compares( start, end );

                switch (relation)
                {
                    // A child with the same bounds is the requested block itself.
                    case InstructionBlockRelation.IsEqual:
                        errorCode = GetBlockErrorCode.Success;
                        return child;

                    case InstructionBlockRelation.Contains:
                        // A child strictly containing the range becomes the new search root.
                        return InternalFindDirectContainer( child, start, end, out errorCode );

                    // A child inside the range, or one with no overlap, leaves parent as the
                    // candidate, and the scan moves on.
                    case InstructionBlockRelation.IsContained:
                    case InstructionBlockRelation.IsDisjoint:
                        break;

                    // A partial overlap is acceptable only if the child is a plain leaf that
                    // GetBlock can later split; otherwise the search fails.
                    case InstructionBlockRelation.Intersects:
                        if ( !child.HasExceptionHandlers && !child.HasChildrenBlocks &&
                             !child.HasLocalVariableSymbols && !child.HasLocalConstantSymbols && !child.HasStateMachineFields &&
                             child.ParentExceptionHandler == null)
                        {
                            errorCode = GetBlockErrorCode.Success;
                            return parent;
                        }
                        else
                        {
                            errorCode = GetBlockErrorCode.CannotSplitChildBlock;
                            return null;
                        }

                    default:
                        throw ExceptionHelper.CreateInvalidEnumerationValueException( relation, "block.Compares(start, end)" );
                }

                child = child.NextSiblingBlock;
            }

            // No child narrows the range further, so parent is the direct container.
            errorCode = GetBlockErrorCode.Success;
            return parent;
        }

        /// <summary>
        /// Public entry point; constructing the reader already replaces the method's body before
        /// reading starts.
        /// </summary>
        public static void ReadMethodBody( MethodDefDeclaration methodDef )
        {
            MethodBodyReader reader = new MethodBodyReader( methodDef );
            reader.ReadMethodBody();
        }

        /// <summary>
        /// Maps one debugging scope and, recursively, its children onto blocks under parentBlock,
        /// using the IL bytes and the sorted instruction start offsets to adjust each scope's
        /// range.
        /// </summary>
        private unsafe void ProcessLexicalScope( IDebugLocalScope scope, InstructionBlock parentBlock, byte* ilBytes, List<int> instructionBoundaries )
        {
            var variables = scope.Variables;
            var constants = scope.Constants;

            InstructionBlock childBlock;

            // Only scopes declaring variables or constants get their own block; other scopes pass
            // their parent block on to their children.
            if (variables.Count > 0 || constants.Count > 0)
            {
                MethodBodyReader.GetBlockErrorCode errorCode;

                childBlock = this.CreateInstructionBlock( parentBlock, ilBytes, instructionBoundaries, scope.StartOffset,
                                             scope.EndOffset, out errorCode );

                if (childBlock != null)
                {
                    this.AddLocalsToBlock( childBlock, variables, constants );
                }
                else
                {
                    // When no block can be made, the scope's symbols are dropped and its children
                    // are nested under the parent block instead.
                    childBlock = parentBlock;
                }

                // A failed scope is reported through the observer with its offsets and error code,
                // and processing continues.
                if (errorCode != GetBlockErrorCode.Success)
                {
                    this.errorObserver.OnRecoverableError( "Cannot create the lexical scope 0x{0:x}-0x{1:x}: {2}.",
                                                              scope.StartOffset, scope.EndOffset, errorCode );
                }
            }
            else
            {
                // If the scope has neither variables nor constants, we don't create a block.
                childBlock = parentBlock;
            }

            // Custom debugging information is kept even for scopes that received no block of their
            // own.
            childBlock.InsertCustomDebuggingInformation( scope.CustomDebuggingInformation );

            if (scope.Children != null)
            {
                foreach (var child in scope.Children)
                {
                    this.ProcessLexicalScope( child, childBlock, ilBytes, instructionBoundaries );
                    // If processing a child left childBlock detached, for example because a later
                    // split replaced it, the remaining children attach to its parent instead.
                    if (childBlock.ParentBlock != null && !childBlock.IsAttached)
                    {
                        childBlock = childBlock.ParentBlock;
                    }
                }
            }
        }

        /// <summary>
        /// Attaches debugging symbols to block: each variable is resolved by ordinal to a declared
        /// local, and each non-null constant is added with its name, type and value.
        /// </summary>
        private void AddLocalsToBlock( InstructionBlock block, IReadOnlyList<IDebugLocalVariable> locals, IReadOnlyList<IDebugLocalConstant> constants )
        {
            foreach (var localVariable in locals)
            {
                var ordinal = localVariable.Ordinal;
                var name = localVariable.Name;

                // With false as the second argument the result can be null, which is handled below
                // as a symbol pointing to a local that does not exist.
                var localVariableDeclaration = this.methodBody.GetLocalVariable(ordinal, false);

                if (localVariableDeclaration == null)
                {
                    // Missing locals whose names start with this prefix are skipped silently; any
                    // other missing local is reported.
                    if (!name.StartsWith("$VB$", StringComparison.OrdinalIgnoreCase))
                    {
                        // No error is reported for $VB$ symbols.
                        this.errorObserver.OnRecoverableError("The lexical scope contains a symbol to a local variable that does not exist.");
                    }
                }
                else
                {
                    var symbol = new LocalVariableSymbol(localVariableDeclaration, name)
                    {
                        IsDebuggerHidden = localVariable.IsDebuggerHidden,
                        CustomDebuggingInformation = localVariable.CustomDebuggingInformation
                    };

                    block.AddLocalVariableSymbol(symbol);
                }
            }

            // Only the constants list is checked for null; the variables list is iterated without
            // such a check.
            if (constants != null)
            {
                foreach (var localConstant in constants)
                {
                    // Null constants are skipped.
                    if (localConstant == null)
                        continue;

                    // The constant symbol is created by the block itself and then receives the
                    // custom debugging information.
                    var constantSymbol = block.AddLocalConstantSymbol( localConstant.Name, localConstant.Type,
                                                         localConstant.Value );
                    constantSymbol.CustomDebuggingInformation = localConstant.CustomDebuggingInformation;
                }
            }
        }

        /// <summary>
        /// Turns a scope range into a block: the range is snapped to instruction starts, widened to
        /// nearby leaf block bounds, then located and created through GetBlock. Returns null with
        /// an error code when the range cannot be placed.
        /// </summary>
        private unsafe InstructionBlock CreateInstructionBlock(InstructionBlock parentBlock, byte* ilBytes, List<int> instructionBoundaries, int startOffset, int endOffset,
                                                                   out GetBlockErrorCode errorCode )
        {
            // Adjust the range of offsets to be aligned with IL instructions.
            this.AdjustScopeToInstructionBoundaries( ref startOffset, ref endOffset, instructionBoundaries );

            // Adjust the range of offsets to be aligned with the bounds of leaf blocks
            // when the scope misses only a few leading or trailing instructions.
            AdjustScopeToBlockBoundaries( parentBlock, ref startOffset, ref endOffset, ilBytes );


            // Non-throwing search, so a range outside parentBlock gives null and
            // NotContainedInParentBlock instead of an exception.
            var parentBlock2 = FindDirectContainer( parentBlock, startOffset, endOffset, out errorCode, false );

            if (parentBlock2 != null)
            {

                InstructionBlock childBlock = GetBlock( parentBlock2, startOffset, endOffset, out errorCode );

                return childBlock;
            }
            else
            {
                return null;
            }



        }

        /// <summary>
        /// Extends the scope to the bounds of the leaf blocks at its start and end
        /// when only a single store, nop or branching instruction lies outside of it.
        /// </summary>
        private static unsafe void AdjustScopeToBlockBoundaries( InstructionBlock parentBlock, ref int startOffset, ref int endOffset, byte* ilBytes )
        {
            // startBlock is the leaf block holding startOffset.
            InstructionBlock startBlock = FindLeafBlock( parentBlock, startOffset, false );

            OpCodeNumber startOpCode = (OpCodeNumber) ilBytes[startBlock.StartOffset];

            // Example: a leaf starting at 40 with a one-byte stloc.0 and a scope starting at 41
            // moves the start back to 40. stloc.s is matched two bytes in, and a four-byte
            // instruction is matched by comparing its first two bytes, read as a 16-bit value,
            // with the constant.
            if (startOffset == startBlock.StartOffset + 1 && ((startOpCode >= OpCodeNumber.Stloc_0 && startOpCode <= OpCodeNumber.Stloc_3)
                || startOpCode == OpCodeNumber.Nop) 
                || (startOffset == startBlock.StartOffset + 2 && startOpCode == OpCodeNumber.Stloc_S)
                || (startOffset == startBlock.StartOffset + 4 && *(UInt16*)(ilBytes + startBlock.StartOffset) == 0x0E + (0xFE << 8)))
            {
                startOffset = startBlock.StartOffset;
            }

            InstructionBlock endBlock;

            // The end block is searched within startBlock when that block already contains
            // endOffset, and from parentBlock otherwise.
            if (startBlock.Contains( endOffset, true ))
            {
                endBlock = FindLeafBlock( startBlock, endOffset, true );
            }
            else
            {
                endBlock = FindLeafBlock( parentBlock, endOffset, true );
            }

            // endOffset is the first instruction after the scope; if it is the last instruction of
            // its leaf and one of the listed opcodes, the scope is extended to the leaf's end.
            // Example: ret at 59 in a leaf ending at 60 moves the end to 60.
            OpCodeNumber endOpCode = (OpCodeNumber) ilBytes[endOffset];

            if ((endOffset + 3 == endBlock.EndOffset && endOpCode == OpCodeNumber.Leave) ||
                (endOffset + 2 == endBlock.EndOffset && endOpCode == OpCodeNumber.Leave_S) ||
                (endOffset + 1 == endBlock.EndOffset && (
                    endOpCode == OpCodeNumber.Nop ||
                    endOpCode == OpCodeNumber.Ret ||
                    endOpCode == OpCodeNumber.Throw ||
                    endOpCode == OpCodeNumber.Rethrow ||
                    endOpCode == OpCodeNumber.Endfinally ||
                    endOpCode == OpCodeNumber.Endfilter)))
            {
                endOffset = endBlock.EndOffset;
            }

        }

        /// <summary>
        /// Find the leaf block containing a given offset.
        /// </summary>
        private static InstructionBlock FindLeafBlock( InstructionBlock parent, int offset, bool isEnd )
        {
            // Returns the deepest descendant containing offset; isEnd is passed to Contains so
            // that an end offset is tested as an exclusive bound.
            for (InstructionBlock child = parent.FirstChildBlock; child != null; child = child.NextSiblingBlock)
            {
                if (child.Contains( offset, isEnd ))
                {
                    return FindLeafBlock( child, offset, isEnd );
                }
            }

            // No child holds the offset, so parent is the leaf.
            return parent;
        }

        /// <summary>
        /// Moves startOffset back and endOffset forward to the nearest instruction starts, using
        /// the sorted instructionBoundaries list.
        /// </summary>
        private void AdjustScopeToInstructionBoundaries( ref int startOffset, ref int endOffset, List<int> instructionBoundaries )
        {
            // A negative BinarySearch result is the complement of the insertion index. Example:
            // boundaries 0, 1, 3, 8 and start 5 give ~3, so the start becomes boundary index 2,
            // which is 3.
            int position = instructionBoundaries.BinarySearch( startOffset );
            if (position < 0)
            {
                // If we did not find the startOffset, we use the previous instruction.
                startOffset = instructionBoundaries[~position - 1];
            }
            else
            {
                startOffset = instructionBoundaries[position];
            }

            // endOffset identifies the first instruction after the scope.
            if (endOffset >= this.methodBody.OriginalInstructions.Length)
            {
                // An end at or past the body length is clamped to the length, the offset after the
                // last instruction.
                endOffset = this.methodBody.OriginalInstructions.Length;
            }
            else
            {
                // The end is rounded forward. Example: end 5 in the same list gives ~3, so the end
                // becomes 8. A result past the last boundary is clamped to the last index.
                position = instructionBoundaries.BinarySearch( endOffset );
                if (position < 0)
                {
                    position = ~position;
                    if (position >= instructionBoundaries.Count) position = instructionBoundaries.Count - 1;
                }

                endOffset = instructionBoundaries[position];
            }
        }

        /// <summary>
        /// Construction has side effects: methodDef receives a new empty body, and the module
        /// becomes the error observer.
        /// </summary>
        private MethodBodyReader( MethodDefDeclaration methodDef )
        {
            this.methodDef = methodDef;

            methodBody = methodDef.MethodBody = new MethodBodyDeclaration();
            errorObserver = methodDef.Module;
        }

        /// <summary>
        /// Requires the body's blocks and original instruction bytes to be in place, since both
        /// branch points and sequences are taken from them.
        /// </summary>
        private void BuildInstructionSequences( )
        {
            // First, we allocate enough space for the bit array that will hold branch points.
            this.branchPoints = new BitArray( this.methodBody.OriginalInstructions.Length );

            // Then we iterate to all instructions, and we mark branch points.
            // A branch point is:
            //    - each branch target
            //    - the instruction after a branch, return or throw instruction
            using (InstructionReader reader = this.methodBody.CreateInstructionReader(false))
            {

                // A temporary sequence covering the whole body lets the reader decode every
                // instruction in one pass.
                InstructionSequence rootSequence = new InstructionSequence(this.methodBody)
                {
                    StartOffset = 0,
                    EndOffset = this.methodBody.OriginalInstructions.Length
                };
                reader.EnterInstructionSequence(rootSequence);

                while (reader.ReadInstruction())
                {
                    // Only branches, breaks, conditional branches, returns and throws split
                    // sequences; calls and other flow types do not.
                    switch (reader.CurrentInstruction.OpCodeInfo.FlowControl)
                    {
                        case FlowControl.Branch:
                        case FlowControl.Break:
                        case FlowControl.Cond_Branch:
                        case FlowControl.Return:
                        case FlowControl.Throw:
                            switch (reader.CurrentInstruction.OperandType)
                            {
                                case OperandType.InlineBrTarget:
                                    // Targets are relative to the offset after the instruction.
                                    // Example: a five-byte br at 10 with operand -6 marks offset
                                    // 9.
                                    this.branchPoints[reader.OffsetAfter + reader.CurrentInstruction.Int32Operand] = true;
                                    break;

                                case OperandType.ShortInlineBrTarget:
                                    // The cast to sbyte keeps backward short branches negative.
                                    // Example: br.s at 10 with byte 0xFC marks 12 - 4 = 8.
                                    this.branchPoints[reader.OffsetAfter + (sbyte) reader.CurrentInstruction.ByteOperand] = true;
                                    break;

                                case OperandType.InlineSwitch:
                                    // Each switch target is marked relative to the end of the
                                    // whole switch instruction.
                                    foreach (int jumpOffset in reader.CurrentInstruction.UnresolvedSwitchTargetsOperand)
                                    {
                                        this.branchPoints[reader.OffsetAfter + jumpOffset] = true;
                                    }
                                    break;
                            }
                            // The instruction after a flow change starts a new sequence; the guard
                            // skips this after the last instruction.
                            if (reader.OffsetAfter < this.methodBody.OriginalInstructions.Length)
                                this.branchPoints[reader.OffsetAfter] = true;
                            break;
                    }
                }

                reader.LeaveInstructionSequence();
            }

            // All instructions that start a block should be branch points.
            SetBlockStartPoint( methodBody.RootInstructionBlock );

            // Count the number of branch points.
            int branchPointCount = 0;
            // The count gives the exact number of sequences that CreateSequencesForBlock will
            // register.
            for (int i = 0; i < this.branchPoints.Length; i++)
            {
                if (this.branchPoints[i]) branchPointCount++;
            }

            // Ensure the sequence collection has enough capacity.
            methodBody.SetInstructionSequenceCapacity( branchPointCount );

            // Create sequences.
            CreateSequencesForBlock( methodBody.RootInstructionBlock );
        }

        /// <summary>
        /// Make sure that all instruction found at the start of instruction
        /// blocks are marked as branch points.
        /// </summary>
        /// <param name="block"></param>
        private void SetBlockStartPoint( InstructionBlock block )
        {
            // Each block start is marked so that no sequence crosses into a block from the code
            // before it.
            this.branchPoints[block.StartOffset] = true;

            if (block.HasChildrenBlocks)
            {
                for (InstructionBlock child = block.FirstChildBlock; child != null; child = child.NextSiblingBlock)
                {
                    this.SetBlockStartPoint( child );
                }
            }
        }


        /// <summary>
        /// Only leaf blocks receive sequences; container blocks just recurse into their children in
        /// order.
        /// </summary>
        private void CreateSequencesForBlock( InstructionBlock block )
        {
            if (block.HasChildrenBlocks)
            {
                for (InstructionBlock child = block.FirstChildBlock; child != null; child = child.NextSiblingBlock)
                {
                    this.CreateSequencesForBlock( child );
                }

                return;
            }


            InstructionSequence currentSequence = null;
            // Every leaf start is marked by SetBlockStartPoint, so the first offset always opens a
            // sequence, and each later mark closes the previous one.
            for (int offset = block.StartOffset; offset < block.EndOffset; offset++)
            {

                // The open sequence is extended byte by byte, so it ends exactly where the next
                // one starts.
                if (currentSequence != null)
                    currentSequence.EndOffset = offset;


                if (this.branchPoints[offset])
                {
                    var sequence = new InstructionSequence(methodBody)
                    {
                        StartOffset = offset
                    };

                    // The sequence is registered with the body before being appended as the last
                    // sequence of the block.
                    methodBody.RegisterInstructionSequence(sequence);

                    block.AddInstructionSequence(sequence, NodePosition.After, null);
                    currentSequence = sequence;
                }

            }

            // The final sequence ends at the block's end offset.
            if (currentSequence != null)
                currentSequence.EndOffset = block.EndOffset;
        }
    }
}
