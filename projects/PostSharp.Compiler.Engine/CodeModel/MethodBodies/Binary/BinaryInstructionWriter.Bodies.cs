using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// What the method-body writer of the main line asks of the binary instruction writer (taken from the older
    /// line) beyond it: fixing the branch operands once every sequence has its offset, and the await points of async
    /// methods for the debug writer.
    /// </summary>
    internal partial class BinaryInstructionWriter
    {
        private List<int> asyncYieldOffsets;
        private List<int> asyncResumeOffsets;
        private int asyncCatchHandlerOffset = -1;

        /// <summary>Whether this writer writes for real (a dry writer only measures).</summary>
        private bool IsWriting => this.instructionSequenceReferences != null;

        private int CurrentCodeOffset => this.writer.Offset - this.initialOffset;

        /// <summary>
        /// Writes the operands of the branches now that the offsets of the sequences (relative to the first byte of
        /// the code) are known.
        /// </summary>
        internal unsafe void FixBranchingInstructions( int[] sequenceOffsets, int codeSize )
        {
            if ( this.instructionSequenceReferences == null )
                return;

            foreach ( InstructionSequenceReference reference in this.instructionSequenceReferences )
            {
                int target = sequenceOffsets[reference.SequenceToken];
                if ( target < 0 || target > codeSize )
                    throw new AssertionFailedException( string.Format( "The branch {0} targets an offset out of the code.", reference ) );

                int delta = target - reference.InstructionOffset;

                if ( reference.Near )
                {
                    if ( delta < sbyte.MinValue || delta > sbyte.MaxValue )
                        throw new AssertionFailedException( string.Format( "The short branch {0} cannot reach its target.", reference ) );

                    *(sbyte*) reference.OperandAddress = (sbyte) delta;
                }
                else
                {
                    *(int*) reference.OperandAddress = delta;
                }
            }
        }

        public override void EmitSymbolAsyncYieldPoint()
        {
            if ( this.IsWriting )
                ( this.asyncYieldOffsets ??= new List<int>() ).Add( this.CurrentCodeOffset );
        }

        public override void EmitSymbolAsyncResumePoint()
        {
            if ( this.IsWriting )
                ( this.asyncResumeOffsets ??= new List<int>() ).Add( this.CurrentCodeOffset );
        }

        internal void SetAsyncCatchHandlerOffset( int offset ) => this.asyncCatchHandlerOffset = offset;

        internal bool HasAsyncSteppingInfo() => this.asyncCatchHandlerOffset >= 0 || this.asyncYieldOffsets != null;

        internal void WriteAsyncSteppingInfo()
        {
            this.moduleWriter.DebugWriter.SetAsyncSteppingInfo( this.asyncCatchHandlerOffset,
                                                                (IReadOnlyList<int>) this.asyncYieldOffsets ?? Array.Empty<int>(),
                                                                (IReadOnlyList<int>) this.asyncResumeOffsets ?? Array.Empty<int>() );
        }
    }
}
