/*
 * Rewrites the body of an iterator state machine's MoveNext method so that woven code can wrap
 * each step and see how it ended. ModifyIteratorStateMachine first moves the existing body into
 * its own block. It then adds an entry sequence, an exit block and a shared return path, and
 * redirects every original return into that exit block. The return value is then rebuilt from a
 * flow local: 0 means a value was yielded, 1 means the iterator finished or is disposing.
 * Restructure must run before any result property is read, since every one of them is filled in by
 * that single call.
 */
using System.Collections.Generic;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Utilities;
using OpCodeNumber = PostSharp.Sdk.CodeModel.OpCodeNumber;

namespace PostSharp.Sdk.CodeWeaver
{
    /// <summary>
    /// Acts as its own result object, so the restructurer instance itself is returned from
    /// Restructure and exposes the blocks, sequences and locals it created.
    /// </summary>
    internal sealed class IteratorMoveNextBodyRestructurer : IMethodBodyRestructurer<IIteratorMoveNextBodyRestructureResult>, IIteratorMoveNextBodyRestructureResult
    {
        /// <summary>
        /// Set to true only after ModifyIteratorStateMachine returns without throwing; it is never
        /// set to false explicitly.
        /// </summary>
        public bool Success { get; private set; }
        public InstructionBlock PrincipalBlock { get; private set; }
        /// <summary>
        /// No separate entry block is produced for iterators, so callers of the base result
        /// interface always get null here.
        /// </summary>
        InstructionBlock IMethodBodyRestructureResult.EntryBlock { get { return null; } }
        public InstructionBlock NextBlock { get; private set; }
        public InstructionSequence ReturnBranchTarget { get; private set; }
        public LocalVariableSymbol ReturnValueVariable { get; private set; }
        /// <summary>
        /// Holds 0 when the current step yielded a value and 1 when it finished or the iterator is
        /// disposing; the completion sequence turns it back into the bool that MoveNext returns.
        /// </summary>
        public LocalVariableSymbol StateMachineFlowVariable { get; private set; }
        public InstructionSequence StateMachineStepCompletionBranchTarget { get; private set; }
        private readonly StateMachineInfo stateMachineInfo;

        public IteratorMoveNextBodyRestructurer( StateMachineInfo stateMachineInfo )
        {
            this.stateMachineInfo = stateMachineInfo;
        }

        /// <summary>
        /// Does all the work in one pass, writing through the given instruction writer and leaving
        /// it detached afterwards.
        /// </summary>
        public IIteratorMoveNextBodyRestructureResult Restructure( InstructionWriter instructionWriter )
        {
            this.ModifyIteratorStateMachine( instructionWriter );
            this.Success = true;
            return this;
        }

        private Assets assets;

        /// <summary>
        /// Per-module helpers, taken from the module cache so that one WeavingHelper can be reused
        /// by every iterator in the same module.
        /// </summary>
        private class Assets
        {
            public readonly WeavingHelper weavingHelper;

            public Assets( ModuleDeclaration module )
            {
                this.weavingHelper = new WeavingHelper( module );
            }
        }

        private void ModifyIteratorStateMachine( InstructionWriter instructionWriter )
        {
            MethodDefDeclaration moveNextMethod = stateMachineInfo.MoveNextMethod;

            InstructionBlock rootBlock = moveNextMethod.MethodBody.RootInstructionBlock;
            ModuleDeclaration module = moveNextMethod.Module;
            assets = module.Cache.GetItem( () => new Assets( module ) );

            // The flow local is named with a short-lived debugger special name; the return value
            // local below uses the type of MoveNext's return parameter so that it can receive the
            // original returned value.
            this.StateMachineFlowVariable = rootBlock.DefineLocalVariable( module.Cache.GetIntrinsic( IntrinsicType.Int32 ), DebuggerSpecialNames.GetVariableSpecialName( "flow", DebuggerSpecialVariableKind.ShortLived ) );
            this.ReturnValueVariable = rootBlock.DefineLocalVariable( moveNextMethod.ReturnParameter.ParameterType, DebuggerSpecialNames.GetReturnValueVariableName( moveNextMethod.Domain ) );
            InstructionBlock originalPrincipalBlock;
            // Collects the original body into one block, whether the root holds instruction
            // sequences directly or only child blocks.
            if ( rootBlock.HasInstructionSequences )
            {
                originalPrincipalBlock = GetOriginalPrincipalBlockWithSequences( rootBlock );
            }
            else
            {
                originalPrincipalBlock = GetOriginalPrincipalBlockWithBlocks( rootBlock );
            }

            // Copies the method's entry sequence point into a new first block with a single nop,
            // so the debugger still has a place to stop on entry after the body is moved.
            SymbolSequencePoint entryPoint = moveNextMethod.MethodBody.EntrySymbolSequencePoint;
            if ( entryPoint != null )
            {
                SymbolSequencePoint sequencePoint = new SymbolSequencePoint( entryPoint );
                InstructionBlock block = rootBlock.AddChildBlock( null, NodePosition.Before, null );
                InstructionSequence sequence = block.AddInstructionSequence( null, NodePosition.After, null );
                instructionWriter.AttachInstructionSequence( sequence );
                instructionWriter.EmitSymbolSequencePoint( sequencePoint );
                instructionWriter.EmitInstruction( OpCodeNumber.Nop );
                instructionWriter.DetachInstructionSequence();
            }

            // The return block is added after everything else, so both branch targets sit at the
            // very end of the method; the completion target comes first and falls through into the
            // return target.
            InstructionBlock returnBlock = rootBlock.AddChildBlock( null, NodePosition.After, null );
            this.StateMachineStepCompletionBranchTarget = returnBlock.AddInstructionSequence( null, NodePosition.After, null );
            this.StateMachineStepCompletionBranchTarget.Comment = "ModifiedIterator:StateMachineStepCompletionBranchTarget";
            this.ReturnBranchTarget = returnBlock.AddInstructionSequence( null, NodePosition.After, null );
            this.ReturnBranchTarget.Comment = "ModifiedIterator:ReturnBranchTarget";

            // Nesting twice gives PrincipalBlock as a wrapper around the original code, and
            // NextBlock as a further level inside it, for woven code to attach to.
            InstructionBlock manualInnerBlock = originalPrincipalBlock.Nest();
            PrincipalBlock = manualInnerBlock;
            PrincipalBlock.Comment = "ModifiedIterator:innerBlock";
            this.NextBlock = manualInnerBlock.Nest();
            this.NextBlock.Comment = "ModifiedIterator:nextBlock";

            // The entry block goes before the wrapped body and the exit block after it, so the
            // exit sequences run only when the original code is left through a redirected return.
            InstructionBlock innerEntryBlock = manualInnerBlock.AddChildBlock( null, NodePosition.Before, null );
            innerEntryBlock.Comment = "ModifiedAsync:innerEntryBlock";

            InstructionSequence innerEntrySequence = innerEntryBlock.AddInstructionSequence( null, NodePosition.After, null );
            innerEntrySequence.Comment = "ModifiedAsync:innerEntrySequence";

            InstructionBlock innerExitBlock = manualInnerBlock.AddChildBlock( null, NodePosition.After, null );
            innerExitBlock.Comment = "ModifiedIterator:innerExitBlock";

            InstructionSequence innerYieldSequence = innerExitBlock.AddInstructionSequence( null, NodePosition.After, null );
            innerYieldSequence.Comment = "ModifiedIterator:innerYieldSequence";

            InstructionSequence innerReturnSequence = innerExitBlock.AddInstructionSequence( null, NodePosition.After, null );
            innerReturnSequence.Comment = "ModifiedIterator:innerReturnSequence";

            InstructionSequence innerExitSequence = innerExitBlock.AddInstructionSequence( null, NodePosition.After, null );
            innerExitSequence.Comment = "ModifiedIterator:innerExitSequence";

            // The flow starts at 1, so any path that never reaches the yield branch ends as
            // "finished".
            instructionWriter.AttachInstructionSequence( innerEntrySequence );
            instructionWriter.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
            instructionWriter.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 1 );
            instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, StateMachineFlowVariable );
            // When the state machine has a disposing field and its value is 2, the original body
            // is skipped and control goes straight to the yield sequence; that sequence sends a
            // nonzero disposing value on to the return sequence.
            if ( stateMachineInfo.IsDisposingField != null )
            {
                instructionWriter.EmitInstruction( OpCodeNumber.Ldarg_0 );
                instructionWriter.EmitInstructionField( OpCodeNumber.Ldfld, stateMachineInfo.IsDisposingField );
                instructionWriter.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 2 );
                instructionWriter.EmitBranchingInstruction( OpCodeNumber.Beq, innerYieldSequence );
            }
            instructionWriter.DetachInstructionSequence();

            // Redirected returns land here with their value already in ReturnValueVariable.
            // Example: the original returns true and disposing is 0, so flow becomes 0 and leave
            // goes to the exit sequence. If it returns false, control falls to the return sequence
            // and flow stays 1.
            instructionWriter.AttachInstructionSequence( innerYieldSequence );
            instructionWriter.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
            if ( stateMachineInfo.IsDisposingField != null )
            {
                instructionWriter.EmitInstruction( OpCodeNumber.Ldarg_0 );
                instructionWriter.EmitInstructionField( OpCodeNumber.Ldfld, stateMachineInfo.IsDisposingField );
                instructionWriter.EmitBranchingInstruction( OpCodeNumber.Brtrue, innerReturnSequence );
            }
            instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, ReturnValueVariable );
            instructionWriter.EmitBranchingInstruction( OpCodeNumber.Brfalse, innerReturnSequence );
            instructionWriter.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 0 );
            instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, StateMachineFlowVariable );
            // Leave jumps past the return sequence, so the flow of 0 written just before it is not
            // overwritten by the return sequence's store of 1.
            instructionWriter.EmitBranchingInstruction( OpCodeNumber.Leave, innerExitSequence );
            instructionWriter.DetachInstructionSequence();

            // Reached when the iterator returned false or is disposing; it sets flow to 1 and
            // falls through into the empty exit sequence.
            instructionWriter.AttachInstructionSequence( innerReturnSequence );
            instructionWriter.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
            instructionWriter.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 1 );
            instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, StateMachineFlowVariable );
            instructionWriter.DetachInstructionSequence();

            // Only the original principal block is scanned, so the ret emitted at the end of this
            // method is not itself redirected.
            using ( InstructionReader reader = new InstructionReader( moveNextMethod.MethodBody, true ) )
            {
                assets.weavingHelper.RedirectReturnInstructions( reader, instructionWriter, originalPrincipalBlock, innerYieldSequence, ReturnValueVariable, true );
            }

            // Rebuilds the MoveNext result as flow == 0, so a step that yielded returns true and a
            // finished or disposing step returns false.
            instructionWriter.AttachInstructionSequence( StateMachineStepCompletionBranchTarget );
            instructionWriter.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
            instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, StateMachineFlowVariable );
            instructionWriter.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 0 );
            instructionWriter.EmitInstruction( OpCodeNumber.Ceq );
            instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, ReturnValueVariable );
            instructionWriter.DetachInstructionSequence();

            // Final exit of the method; branching here directly skips the flow-to-bool conversion
            // and returns whatever ReturnValueVariable already holds.
            instructionWriter.AttachInstructionSequence( ReturnBranchTarget );
            instructionWriter.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
            instructionWriter.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
            instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, ReturnValueVariable );
            instructionWriter.EmitInstruction( OpCodeNumber.Ret );
            instructionWriter.DetachInstructionSequence();
        }

        /// <summary>
        /// Moves every instruction sequence of the root into a new last child block, keeping their
        /// order.
        /// </summary>
        private static InstructionBlock GetOriginalPrincipalBlockWithSequences( InstructionBlock rootBlock )
        {
            List<InstructionSequence> instructionSequences = new List<InstructionSequence>();
            {
                InstructionSequence instructionSequence = rootBlock.FirstInstructionSequence;
                while ( instructionSequence != null )
                {
                    // The next sibling is read before Detach, because the loop walks the same
                    // chain of sequences that it is taking apart.
                    InstructionSequence nextInstructionSequence = instructionSequence.NextSiblingSequence;
                    instructionSequence.Detach();
                    instructionSequences.Add( instructionSequence );
                    instructionSequence = nextInstructionSequence;
                }
            }

            InstructionBlock originalPrincipalBlock = rootBlock.AddChildBlock( null, NodePosition.After, null );
            originalPrincipalBlock.Comment = "ModifiedIterator:originalPrincipalBlock";
            foreach ( InstructionSequence instructionSequence in instructionSequences )
            {
                // Each sequence is appended at the end of the block, so the original order is
                // kept.
                originalPrincipalBlock.MoveInstructionSequence( instructionSequence, NodePosition.After, null );
            }

            return originalPrincipalBlock;
        }

        /// <summary>
        /// Inserts a new block as the root's first child, then moves each block that follows it
        /// into it until none remain, so all former children end up inside, in order.
        /// </summary>
        private static InstructionBlock GetOriginalPrincipalBlockWithBlocks( InstructionBlock rootBlock )
        {
            InstructionBlock originalPrincipalBlock = rootBlock.AddChildBlock( null, NodePosition.Before, null );
            originalPrincipalBlock.Comment = "ModifiedIterator:originalPrincipalBlock";
            while ( true )
            {
                InstructionBlock nextBlock = originalPrincipalBlock.NextSiblingBlock;
                if ( nextBlock == null )
                {
                    break;
                }

                nextBlock.Detach();
                originalPrincipalBlock.MoveInstructionBlock( nextBlock, NodePosition.After, null );
            }

            return originalPrincipalBlock;
        }
    }
}
