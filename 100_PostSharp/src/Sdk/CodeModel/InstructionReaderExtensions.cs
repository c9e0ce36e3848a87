/*
 * Walks an instruction block tree depth first, keeping an InstructionReader positioned on the
 * current block and sequence while optional visitors receive enter, visit and leave callbacks.
 * ForEachInstruction runs this walk at the default level with no visitors, calling the action on
 * each instruction read. A false result from the action ends the whole walk.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    internal static class InstructionReaderExtensions
    {
        internal static void ForEachInstruction(this InstructionBlock instructionBlock, InstructionReader reader, Func<InstructionReader, bool> instructionAction)
        {
            VisitBlockRecursive(instructionBlock, reader, MethodBodyVisitLevel.Default, null, instructionAction);
        }

        /// <summary>
        /// Returns true when the subtree is fully walked; returns false as soon as the action
        /// returns false, and that early return skips the leave calls for every block and sequence
        /// still open.
        /// </summary>
        internal static bool VisitBlockRecursive(
            InstructionBlock block, InstructionReader reader,
            MethodBodyVisitLevel level,
            IMethodBodyVisitor[] visitors, Func<InstructionReader, bool> instructionAction)
        {
            // The reader enters the block before the visitors do, and leaves it after them, so
            // visitors always see the reader on the block they are handling.
            reader.EnterInstructionBlock(block);

            if (visitors != null)
            {
                foreach (var visitor in visitors)
                {
                    visitor.EnterInstructionBlock(block);
                }
            }

            // A block with children only recurses into them; its own instruction sequences are
            // visited only when it has no children.
            if (block.HasChildrenBlocks)
            {
                for (InstructionBlock childBlock = block.FirstChildBlock; childBlock != null; childBlock = childBlock.NextSiblingBlock)
                {
                    // A false result from any child stops the siblings that follow and propagates
                    // up.
                    if ( !VisitBlockRecursive(childBlock, reader, level, visitors, instructionAction) )
                        return false;
                }
            }
            else if (level <= MethodBodyVisitLevel.Sequence)
            {
                // Sequences are visited only when the level is at or below Sequence; instructions
                // inside them are read only at or below Instruction.
                for (
                    InstructionSequence sequence = block.FirstInstructionSequence;
                    sequence != null;
                    sequence = sequence.NextSiblingSequence
                    )
                {
                    // Visit the instruction sequences of the block.
                    reader.EnterInstructionSequence(sequence);

                    if (visitors != null)
                    {
                        foreach (var visitor in visitors)
                        {
                            visitor.EnterInstructionSequence(sequence);
                        }
                    }


                    if (level <= MethodBodyVisitLevel.Instruction)
                    {
                        // ReadInstruction advances the reader through the current sequence and
                        // returns false at its end.
                        while (reader.ReadInstruction())
                        {
                            // The action runs before the visitors, so an instruction that stops
                            // the walk is never passed to them.
                            if ( instructionAction != null && !instructionAction(reader) )
                                return false;

                            if (visitors != null)
                            {
                                foreach (var visitor in visitors)
                                {
                                    visitor.VisitInstruction(reader);
                                }
                            }
                        }
                    }

                    if (visitors != null)
                    {
                        // Leave callbacks run in reverse visitor order, so the first visitor
                        // entered is the last to leave, like a stack.
                        for (int i = visitors.Length - 1; i >= 0; i--)
                        {
                            visitors[i].LeaveInstructionSequence(sequence);
                        }
                    }

                    reader.LeaveInstructionSequence();
                }
            }

            if (visitors != null)
            {
                for (int i = visitors.Length - 1; i >= 0; i--)
                {
                    visitors[i].LeaveInstructionBlock(block);
                }
            }

            // Leaving after the visitors mirrors the enter order at the top of the method.
            reader.LeaveInstructionBlock();
            return true;
        }
    }
}
