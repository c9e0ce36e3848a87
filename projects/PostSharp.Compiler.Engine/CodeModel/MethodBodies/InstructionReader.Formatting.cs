using System;
using System.Linq;

namespace PostSharp.Sdk.CodeModel
{
    // The bookmarks that 100's state-machine info (Extensibility/Compilers) takes while it reads a cloning method: the
    // reader goes back to an instruction it read before.
    public sealed partial class InstructionReader
    {
        /// <summary>
        /// Gets a bookmark of the reader's position (blocks, sequence and the instruction just read).
        /// </summary>
        public InstructionReaderBookmark CreateBookmark()
        {
            return new InstructionReaderBookmark( this, this.blocks.Reverse().ToArray(), this.implicitBlock, this.CurrentInstructionSequence,
                                                  this.CurrentInstruction, this.CurrentInstructionIndex, this.offset, this.Offset, this.index );
        }

        /// <summary>
        /// Puts the reader back at a position taken by <see cref="CreateBookmark"/>.
        /// </summary>
        public void GoToBookmark( InstructionReaderBookmark bookmark )
        {
            if ( bookmark == null )
                throw new ArgumentNullException( nameof(bookmark) );

            if ( bookmark.Reader != this )
                throw new ArgumentException( "The bookmark belongs to another reader.", nameof(bookmark) );

            this.blocks.Clear();
            foreach ( InstructionBlock block in bookmark.Blocks )
                this.blocks.Push( block );

            this.implicitBlock = bookmark.ImplicitBlock;
            this.CurrentInstructionSequence = bookmark.Sequence;
            this.CurrentInstruction = bookmark.Instruction;
            this.CurrentInstructionIndex = bookmark.InstructionIndex;
            this.offset = bookmark.NextOffset;
            this.Offset = bookmark.InstructionOffset;
            this.index = bookmark.NextIndex;
        }
    }

    /// <summary>
    /// A position of an <see cref="InstructionReader"/> (<see cref="InstructionReader.CreateBookmark"/>).
    /// </summary>
    public sealed class InstructionReaderBookmark
    {
        internal InstructionReaderBookmark( InstructionReader reader, InstructionBlock[] blocks, InstructionBlock implicitBlock, InstructionSequence sequence,
                                            Instruction instruction, int instructionIndex, int nextOffset, int instructionOffset, int nextIndex )
        {
            this.Reader = reader;
            this.Blocks = blocks;
            this.ImplicitBlock = implicitBlock;
            this.Sequence = sequence;
            this.Instruction = instruction;
            this.InstructionIndex = instructionIndex;
            this.NextOffset = nextOffset;
            this.InstructionOffset = instructionOffset;
            this.NextIndex = nextIndex;
        }

        internal InstructionReader Reader { get; }

        /// <summary>The reader's blocks, outermost first.</summary>
        internal InstructionBlock[] Blocks { get; }

        internal InstructionBlock ImplicitBlock { get; }

        internal InstructionSequence Sequence { get; }

        internal Instruction Instruction { get; }

        internal int InstructionIndex { get; }

        internal int NextOffset { get; }

        internal int InstructionOffset { get; }

        internal int NextIndex { get; }
    }
}
