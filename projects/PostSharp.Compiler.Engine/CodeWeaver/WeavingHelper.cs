using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.CodeWeaver
{
    /// <summary>
    /// Rewrites the instructions of a block of a method body (declared in no part; the members written are those that
    /// the compiled callers use: 100's state-machine info, which redirects the branches of a cloning method).
    /// </summary>
    public sealed class WeavingHelper
    {
        public WeavingHelper( ModuleDeclaration module )
        {
            this.Module = module;
        }

        public ModuleDeclaration Module { get; }

        /// <summary>
        /// Rewrites in place every sequence of <paramref name="block"/> and of its child blocks: each branch (and switch
        /// target) goes to the sequence that <paramref name="mapBranchTarget"/> gives for its target; when
        /// <paramref name="returnBranchTarget"/> is set, each <c>ret</c> becomes a branch (<c>leave</c> with
        /// <paramref name="useLeave"/>) to it, after storing the return value into <paramref name="returnValueVariable"/>
        /// when that is set. Other instructions are written as they are.
        /// </summary>
        public void RewriteBranchingInstructions( InstructionReader reader, InstructionWriter writer, InstructionBlock block,
                                                  InstructionSequence returnBranchTarget, LocalVariableSymbol returnValueVariable, bool useLeave,
                                                  Func<InstructionSequence, InstructionSequence> mapBranchTarget )
        {
            List<InstructionSequence> sequences = new List<InstructionSequence>();
            for ( InstructionSequence sequence = block.FirstInstructionSequence; sequence != null; sequence = sequence.NextSiblingSequence )
                sequences.Add( sequence );

            foreach ( InstructionSequence sequence in sequences )
            {
                reader.JumpToInstructionBlock( block );
                reader.EnterInstructionSequence( sequence );
                writer.AttachInstructionSequence( sequence );

                while ( reader.ReadInstruction() )
                {
                    this.RewriteInstruction( reader.CurrentInstruction, writer, returnBranchTarget, returnValueVariable, useLeave, mapBranchTarget );
                }

                writer.DetachInstructionSequence( false );
                reader.LeaveInstructionSequence();
            }

            List<InstructionBlock> children = new List<InstructionBlock>();
            for ( InstructionBlock child = block.FirstChildBlock; child != null; child = child.NextSiblingBlock )
                children.Add( child );

            foreach ( InstructionBlock child in children )
                this.RewriteBranchingInstructions( reader, writer, child, returnBranchTarget, returnValueVariable, useLeave, mapBranchTarget );
        }

        /// <summary>
        /// Rewrites every <c>ret</c> of <paramref name="block"/> and of its child blocks into a branch (<c>leave</c> with
        /// <paramref name="useLeave"/>) to <paramref name="returnBranchTarget"/>, after storing the return value into
        /// <paramref name="returnValueVariable"/> when that is set; the branches keep their targets.
        /// </summary>
        public void RedirectReturnInstructions( InstructionReader reader, InstructionWriter writer, InstructionBlock block,
                                                InstructionSequence returnBranchTarget, LocalVariableSymbol returnValueVariable, bool useLeave )
            => this.RewriteBranchingInstructions( reader, writer, block, returnBranchTarget, returnValueVariable, useLeave, null );

        private void RewriteInstruction( Instruction instruction, InstructionWriter writer, InstructionSequence returnBranchTarget,
                                         LocalVariableSymbol returnValueVariable, bool useLeave, Func<InstructionSequence, InstructionSequence> mapBranchTarget )
        {
            bool isBranch = instruction.OperandType is OperandType.InlineBrTarget or OperandType.ShortInlineBrTarget;
            bool isSwitch = instruction.OperandType == OperandType.InlineSwitch;
            bool isReturn = instruction.OpCodeNumber == OpCodeNumber.Ret && returnBranchTarget != null;

            if ( !isBranch && !isSwitch && !isReturn )
            {
                instruction.Write( writer );
                return;
            }

            if ( instruction.SymbolSequencePoint != null )
                writer.EmitSymbolSequencePoint( instruction.SymbolSequencePoint );

            if ( isReturn )
            {
                if ( returnValueVariable != null )
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, returnValueVariable );

                writer.EmitBranchingInstruction( useLeave ? OpCodeNumber.Leave : OpCodeNumber.Br, returnBranchTarget );
            }
            else if ( isBranch )
            {
                writer.EmitBranchingInstruction( instruction.OpCodeNumber, Map( instruction.BranchTargetOperand, mapBranchTarget ) );
            }
            else
            {
                InstructionSequence[] targets = instruction.GetSwitchTargetsOperand();
                InstructionSequence[] mapped = new InstructionSequence[targets.Length];
                for ( int i = 0; i < targets.Length; i++ )
                    mapped[i] = Map( targets[i], mapBranchTarget );

                writer.EmitSwitchInstruction( mapped );
            }
        }

        private static InstructionSequence Map( InstructionSequence target, Func<InstructionSequence, InstructionSequence> mapBranchTarget )
            => mapBranchTarget == null ? target : mapBranchTarget( target ) ?? target;
    }
}
