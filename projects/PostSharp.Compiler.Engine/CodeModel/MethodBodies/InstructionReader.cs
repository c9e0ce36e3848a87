using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Reads the instructions of the sequences of a method body. The reader enters blocks (their lexical scope gives
    /// the local variable symbols) and sequences, then reads instruction by instruction.
    /// </summary>
    public sealed partial class InstructionReader : IDisposable
    {
        private readonly bool attachToBlocks;
        private readonly Stack<InstructionBlock> blocks = new Stack<InstructionBlock>();
        private InstructionBlock implicitBlock;
        private int offset;
        private int index;

        internal InstructionReader( MethodBodyDeclaration methodBody, bool attachToBlocks )
        {
            this.MethodBody = methodBody;
            this.attachToBlocks = attachToBlocks;
        }

        public MethodBodyDeclaration MethodBody { get; }

        public InstructionBlock CurrentInstructionBlock => this.blocks.Count > 0 ? this.blocks.Peek() : this.implicitBlock;

        public InstructionSequence CurrentInstructionSequence { get; private set; }

        public Instruction CurrentInstruction { get; private set; }

        /// <summary>Index of the current instruction in its sequence.</summary>
        internal int CurrentInstructionIndex { get; private set; } = -1;

        /// <summary>Offset of the current instruction in the original IL (original sequences only).</summary>
        public int Offset { get; private set; }

        /// <summary>Offset in the original IL just after the current instruction (original sequences only).</summary>
        public int OffsetAfter => this.offset;

        public bool IsAtEnfOfSequence
        {
            get
            {
                InstructionSequence sequence = this.CurrentInstructionSequence;
                if ( sequence == null )
                    return true;
                return sequence.IsOriginal ? this.offset >= sequence.EndOffset : this.index >= sequence.Instructions.Count;
            }
        }

        public void EnterInstructionBlock( InstructionBlock block )
        {
            if ( block.MethodBody != this.MethodBody )
                throw new ArgumentException( "The block belongs to another method body.", nameof(block) );

            this.blocks.Push( block );
        }

        public void LeaveInstructionBlock()
        {
            this.LeaveInstructionSequence();
            this.blocks.Pop();
        }

        /// <summary>Enters a block wherever the reader is: the reader's blocks become the block and its ancestors.</summary>
        public void JumpToInstructionBlock( InstructionBlock block )
        {
            this.LeaveInstructionSequence();
            this.blocks.Clear();

            List<InstructionBlock> path = new List<InstructionBlock>();
            for ( InstructionBlock b = block; b != null; b = b.ParentBlock )
                path.Add( b );

            for ( int i = path.Count - 1; i >= 0; i-- )
                this.blocks.Push( path[i] );
        }

        public void EnterInstructionSequence( InstructionSequence sequence )
        {
            this.CurrentInstructionSequence = sequence;
            this.CurrentInstruction = null;
            this.CurrentInstructionIndex = -1;
            this.offset = sequence.StartOffset;
            this.Offset = sequence.StartOffset;
            this.index = 0;

            this.implicitBlock = this.attachToBlocks && this.blocks.Count == 0 ? sequence.ParentInstructionBlock : null;
        }

        public void LeaveInstructionSequence()
        {
            this.CurrentInstructionSequence = null;
            this.CurrentInstruction = null;
            this.CurrentInstructionIndex = -1;
            this.implicitBlock = null;
        }

        /// <summary>Reads the next instruction of the current sequence; <c>false</c> at its end.</summary>
        public bool ReadInstruction()
        {
            if ( this.IsAtEnfOfSequence )
            {
                this.CurrentInstruction = null;
                return false;
            }

            InstructionSequence sequence = this.CurrentInstructionSequence;
            if ( sequence.IsOriginal )
            {
                this.Offset = this.offset;
                Instruction instruction = Instruction.Decode( this.MethodBody, ref this.offset );
                instruction.Reader = this;
                this.CurrentInstruction = instruction;
            }
            else
            {
                this.CurrentInstruction = sequence.Instructions[this.index].Clone( this );
                this.index++;
            }

            this.CurrentInstructionIndex++;
            return true;
        }

        /// <summary>
        /// The symbol of a local variable in the current block or its ancestors. With
        /// <paramref name="createIfMissing"/>, a variable that has no symbol gets a nameless one in no block.
        /// </summary>
        public LocalVariableSymbol GetLocalVariableSymbol( int ordinal, bool createIfMissing = false )
        {
            for ( InstructionBlock block = this.CurrentInstructionBlock; block != null; block = block.ParentBlock )
            {
                LocalVariableSymbol symbol = block.FindLocalVariableSymbol( ordinal );
                if ( symbol != null )
                    return symbol;
            }

            if ( !createIfMissing )
                return null;

            LocalVariableDeclaration localVariable = this.MethodBody.GetLocalVariable( ordinal );
            return new LocalVariableSymbol( localVariable, null );
        }

        /// <summary>After the current sequence was cut at an instruction index, continues in the part before it.</summary>
        internal void OnSequenceSplit( InstructionSequence sequence, int splitIndex )
        {
            if ( this.CurrentInstructionSequence != sequence )
                return;

            // The sequence now holds its instructions: the reader goes on by index.
            this.index = Math.Min( this.CurrentInstructionIndex + 1, splitIndex );
        }

        public void Dispose()
        {
            this.blocks.Clear();
            this.LeaveInstructionSequence();
        }
    }
}
