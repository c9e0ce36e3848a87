using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.CodeWeaver
{
    /// <summary>
    /// Rewrites the instructions of a block of a method body (declared in no part; the members written are those that
    /// the callers use: 100's state-machine info, which redirects the branches of a cloning method, and the method-body
    /// wrappers, which put exception handlers around a body).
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

        /// <summary>
        /// Puts the content of <paramref name="block"/> under exception handlers, in the order the IL runs them: a filter
        /// clause (when <paramref name="exceptionFilterTypes"/> has types), one catch clause per type of
        /// <paramref name="exceptionTypes"/>, and around both a finally clause (with <paramref name="addFinally"/>). The
        /// blocks given back are empty, for the advices: <paramref name="exceptionBlocks"/> are the catch handlers (entered
        /// with the exception on the stack); <paramref name="exceptionFilterBlocks"/> are run in turn in the filter, each
        /// entered with the exception on the stack and leaving it there, after which the filter declines the exception;
        /// <paramref name="leaveFilterHandlerBlock"/> is the filter's handler, which leaves to
        /// <paramref name="leaveBranchTarget"/>; <paramref name="finallyBlock"/> is followed by the <c>endfinally</c>. A
        /// catch handler that falls through leaves to <paramref name="leaveBranchTarget"/> too.
        /// </summary>
        public void AddExceptionHandlers( InstructionWriter writer, InstructionBlock block, InstructionSequence leaveBranchTarget,
                                          ITypeSignature[] exceptionFilterTypes, ITypeSignature[] exceptionTypes, bool addFinally,
                                          out InstructionBlock leaveFilterHandlerBlock, out InstructionBlock[] exceptionFilterBlocks,
                                          out InstructionBlock[] exceptionBlocks, out InstructionBlock finallyBlock )
        {
            MethodBodyDeclaration methodBody = block.MethodBody;
            bool hasFilters = exceptionFilterTypes != null && exceptionFilterTypes.Length > 0;
            bool hasCatches = exceptionTypes != null && exceptionTypes.Length > 0;

            // The content of the block moves into a new child block, which the handlers protect.
            InstructionBlock protectedBlock = methodBody.CreateInstructionBlock();
            if ( block.HasInstructionSequences )
            {
                List<InstructionSequence> sequences = new List<InstructionSequence>();
                for ( InstructionSequence sequence = block.FirstInstructionSequence; sequence != null; sequence = sequence.NextSiblingSequence )
                    sequences.Add( sequence );
                foreach ( InstructionSequence sequence in sequences )
                    protectedBlock.AddInstructionSequence( sequence );
            }
            else
            {
                List<InstructionBlock> children = new List<InstructionBlock>();
                for ( InstructionBlock child = block.FirstChildBlock; child != null; child = child.NextSiblingBlock )
                    children.Add( child );
                foreach ( InstructionBlock child in children )
                    protectedBlock.AddChildBlock( child );
            }

            block.AddChildBlock( protectedBlock );

            // With a finally clause too, the try/catch block nests in the try/finally block.
            InstructionBlock catchTryBlock = protectedBlock;
            InstructionBlock finallyTryBlock = protectedBlock;
            if ( addFinally && ( hasFilters || hasCatches ) )
                finallyTryBlock = protectedBlock.Nest();

            leaveFilterHandlerBlock = null;
            exceptionFilterBlocks = null;
            if ( hasFilters )
            {
                InstructionBlock filterBlock = methodBody.CreateInstructionBlock();
                exceptionFilterBlocks = new InstructionBlock[exceptionFilterTypes.Length];
                for ( int i = 0; i < exceptionFilterBlocks.Length; i++ )
                    exceptionFilterBlocks[i] = filterBlock.AddChildBlock();

                writer.AttachInstructionSequence( filterBlock.AddChildBlock().AddInstructionSequence() );
                writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
                writer.EmitInstruction( OpCodeNumber.Pop );
                writer.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
                writer.EmitInstruction( OpCodeNumber.Endfilter );
                writer.DetachInstructionSequence();

                leaveFilterHandlerBlock = methodBody.CreateInstructionBlock();
                catchTryBlock.AddExceptionHandlerFilter( leaveFilterHandlerBlock, filterBlock );
                this.EmitLeave( writer, leaveFilterHandlerBlock.AddInstructionSequence(), leaveBranchTarget );
            }

            exceptionBlocks = null;
            if ( hasCatches )
            {
                exceptionBlocks = new InstructionBlock[exceptionTypes.Length];
                for ( int i = 0; i < exceptionTypes.Length; i++ )
                {
                    InstructionBlock handlerBlock = methodBody.CreateInstructionBlock();
                    catchTryBlock.AddExceptionHandlerCatch( exceptionTypes[i], handlerBlock );
                    exceptionBlocks[i] = handlerBlock.AddChildBlock();
                    this.EmitLeave( writer, handlerBlock.AddChildBlock().AddInstructionSequence(), leaveBranchTarget );
                }
            }

            finallyBlock = null;
            if ( addFinally )
            {
                InstructionBlock handlerBlock = methodBody.CreateInstructionBlock();
                finallyTryBlock.AddExceptionHandlerFinally( handlerBlock );
                finallyBlock = handlerBlock.AddChildBlock();

                writer.AttachInstructionSequence( handlerBlock.AddChildBlock().AddInstructionSequence() );
                writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
                writer.EmitInstruction( OpCodeNumber.Endfinally );
                writer.DetachInstructionSequence();
            }
        }

        private void EmitLeave( InstructionWriter writer, InstructionSequence sequence, InstructionSequence leaveBranchTarget )
        {
            writer.AttachInstructionSequence( sequence );
            writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
            writer.EmitBranchingInstruction( OpCodeNumber.Leave, leaveBranchTarget );
            writer.DetachInstructionSequence();
        }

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
