/*
 * Restructures the MoveNext body of an async iterator state machine by specializing the async
 * restructurer. It scans backward from the last sequence of the principal block. A trailing
 * sequence holding only ret and nop is saved as the outer yield target. The sequences before it
 * are collected as yield sequences until a sequence for which HasInstruction is true is reached,
 * and that one becomes the return sequence. Emitting the inner yield adds a sequence that sets the
 * flow variable to zero and exits, and branch rewriting then sends jumps aimed at the saved target
 * to that new sequence.
 */
using System;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Sdk.CodeWeaver
{
    internal class AsyncIteratorMoveNextBodyRestructurer : AsyncMoveNextBodyRestructurer
    {
        /// <summary>
        /// Set by FindReturnAndYieldInstructionSequences only when the last sequence holds nothing
        /// but ret and nop; stays null otherwise, which makes the inner yield end with ret.
        /// </summary>
        private InstructionSequence? moveNextAsyncYieldInstructionSequence;
        /// <summary>
        /// Created by EmitInnerYieldSequence; the mapping in RewriteMoveNextBranchingInstructions
        /// uses it as the replacement branch target.
        /// </summary>
        private InstructionSequence? innerAsyncYieldSequence;
        public AsyncIteratorMoveNextBodyRestructurer( StateMachineInfo stateMachineInfo, int customAwaitersCount, AsyncMoveNextBodyRestructureOptions asyncRestructureOptions )
            : base( stateMachineInfo, customAwaitersCount, asyncRestructureOptions)
        {
        }

        protected override void FindReturnAndYieldInstructionSequences(
            InstructionReader instructionReader,
            InstructionBlock originalPrincipalBlock,
            out InstructionSequence? returnSequence,
            out List<InstructionSequence> yieldSequences )
        {
            // Both outputs are set before any early exit, so an empty block yields a null return
            // sequence and an empty list.
            returnSequence = null;
            yieldSequences = new List<InstructionSequence>();

            // Looking for the return sequence
            var nextSequence = originalPrincipalBlock.FindLastInstructionSequence();
            if ( nextSequence == null )
                return;

            // A trailing sequence of only ret and nop is not counted as a yield sequence; the scan
            // starts from the sequence before it.
            if ( HasOnlyReturnInstruction( nextSequence, instructionReader ) )
            {
                this.moveNextAsyncYieldInstructionSequence = nextSequence;
                nextSequence = nextSequence.PreviousDeepSequence;
            }

            // Go back until you found an instruction that doesn't belong to this block anymore
            while ( nextSequence != null )
            {
                yieldSequences.Add( nextSequence );
                // Yield sequences are numbered in the order found, so number 1 is the one closest
                // to the end of the block.
                nextSequence.Comment = $"ModifiedAsync:yieldSequence({yieldSequences.Count})";
                nextSequence = nextSequence.PreviousDeepSequence;
                // Stops at the first earlier sequence for which HasInstruction is true; if none is
                // found, returnSequence stays null.
                if ( nextSequence != null && HasInstruction( nextSequence, instructionReader ) )
                {
                    // If not, it's probably the return sequence.
                    returnSequence = nextSequence;
                    returnSequence.Comment = "ModifiedAsync:returnSequence";
                    break;
                }
            }
        }

        protected override bool IsReturnValueVariableExpected()
        {
            // In async iterator method, return value is expected to be bool always, because it is used to determine if the state machine has completed.
            // So no need to use special return value variable instead.
            return false;
        }

        protected override InstructionSequence? AddMethodReturnInstructionSequence( InstructionWriter instructionWriter, List<InstructionSequence> yieldSequences )
        {
            // No return sequence is ever synthesized here; any call fails with an assertion naming
            // the public iterator method.
            throw new AssertionFailedException( "The return sequence was not found in the MoveNext() method" +
                                                $" of the async iterator {this.stateMachineInfo.PublicMethod}.");
        }

        protected override int RewriteAwaitOnCompletedCalls( InstructionReader reader, InstructionWriter writer, InstructionBlock block,
            InstructionSequence onCompletedEndSequence,
            Func<InstructionReader, InstructionWriter, bool>? customInstructionHandler = null, int callsRewritten = 0 )
        {
            // Leaves the block unchanged and reports zero calls rewritten.
            return 0;
        }

        protected override void EmitInnerYieldSequence( InstructionSequence innerYieldSequence, InstructionWriter instructionWriter )
        {
            // First we need to attach the sequence in inner yield sequence .
            this.innerAsyncYieldSequence = innerYieldSequence.ParentInstructionBlock.AddInstructionSequence( null, NodePosition.After, innerYieldSequence );
            instructionWriter.AttachInstructionSequence( this.innerAsyncYieldSequence );
            instructionWriter.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

            // Setting State to 0 before calling.
            instructionWriter.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 0 );
            instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.StateMachineFlowVariable );

            if ( this.moveNextAsyncYieldInstructionSequence != null )
            {
                // Leave is used because the saved target may lie outside the protected block being
                // exited, where a plain branch is not allowed.
                instructionWriter.EmitBranchingInstruction( OpCodeNumber.Leave, moveNextAsyncYieldInstructionSequence );
            }
            else
            {
                instructionWriter.EmitInstruction( OpCodeNumber.Ret );
            }

            // Detaching first lets the base method attach its own sequence to the writer.
            instructionWriter.DetachInstructionSequence();
            base.EmitInnerYieldSequence( innerYieldSequence, instructionWriter );
        }

        protected override void RewriteMoveNextBranchingInstructions( WeavingHelper  weavingHelper,
            InstructionReader instructionReader, InstructionWriter instructionWriter,
            InstructionBlock mainProtectedBlock, InstructionSequence innerYieldSequence,
            Func<InstructionSequence, InstructionSequence>? mapInstructionSequence )
        {
            // Only branches to the saved trailing ret sequence are redirected to the new inner
            // yield sequence; every other target goes through the caller's mapping.
            Func<InstructionSequence, InstructionSequence> mapBranchTargets = sequence => ReferenceEquals( sequence, this.moveNextAsyncYieldInstructionSequence )
                                                                                            ? innerAsyncYieldSequence
                                                                                            : mapInstructionSequence( sequence );

            // Rewrite the MoveNext routine for Async State Machines
            base.RewriteMoveNextBranchingInstructions( weavingHelper, instructionReader, instructionWriter, mainProtectedBlock,
                                                        innerYieldSequence, mapBranchTargets );
        }

        /// <summary>
        /// Returns true only when the sequence has at least one ret and nothing besides ret and
        /// nop: for example, nop then ret gives true, ret then ldloc gives false, and a lone nop
        /// gives false.
        /// </summary>
        protected static bool HasOnlyReturnInstruction( InstructionSequence instructionSequence, InstructionReader reader )
        {
            bool hasReturnInstruction = false;
            reader.JumpToInstructionBlock( instructionSequence.ParentInstructionBlock );
            reader.EnterInstructionSequence( instructionSequence );

            try
            {
                while ( reader.ReadInstruction() )
                {
                    if ( reader.CurrentInstruction.OpCodeNumber == OpCodeNumber.Ret )
                    {
                        hasReturnInstruction = true;
                        continue;
                    }

                    // Other instructions are not expected in these sequences
                    if ( reader.CurrentInstruction.OpCodeNumber != OpCodeNumber.Nop )
                    {
                        return false;
                    }
                }
            }
            finally
            {
                // Runs on the early false return too, so the reader never stays inside the
                // sequence.
                reader.LeaveInstructionSequence();
            }

            return hasReturnInstruction;
        }
    }
}
