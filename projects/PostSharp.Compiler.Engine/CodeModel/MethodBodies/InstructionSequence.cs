using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A run of instructions that is entered only at its start: the unit of branch targets. A sequence read from an
    /// assembly refers to its range of the original IL until it is rewritten; a sequence written by an
    /// <see cref="InstructionWriter"/> holds its instructions.
    /// </summary>
    public sealed partial class InstructionSequence
    {
        /// <summary>The instructions, or <c>null</c> while the sequence is the original IL range.</summary>
        internal List<Instruction> Instructions;

        internal InstructionSequence( MethodBodyDeclaration methodBody )
        {
            this.MethodBody = methodBody;
            this.Token = -1;
        }

        public MethodBodyDeclaration MethodBody { get; }

        /// <summary>Index of the sequence in its method body (see <see cref="MethodBodyDeclaration.InstructionSequenceCount"/>).</summary>
        public int Token { get; internal set; }

        public string Comment { get; set; }

        /// <summary>Range of the sequence in the original IL.</summary>
        internal int StartOffset { get; set; }

        internal int EndOffset { get; set; }

        internal bool IsOriginal => this.Instructions == null;

        /// <summary>Whether the sequence has no instruction.</summary>
        public bool IsEmpty => this.IsOriginal ? this.StartOffset >= this.EndOffset : this.Instructions.Count == 0;

        public InstructionBlock ParentInstructionBlock { get; internal set; }

        public InstructionSequence NextSiblingSequence { get; internal set; }

        public InstructionSequence PreviousSiblingSequence { get; internal set; }

        public InstructionSequence NextSiblingInstructionSequence => this.NextSiblingSequence;

        public InstructionSequence PreviousSiblingInstructionSequence => this.PreviousSiblingSequence;

        /// <summary>The next sequence in the order of the method body, across blocks.</summary>
        public InstructionSequence NextDeepSequence
        {
            get
            {
                if ( this.NextSiblingSequence != null )
                    return this.NextSiblingSequence;

                for ( InstructionBlock block = this.ParentInstructionBlock; block != null; block = block.ParentBlock )
                {
                    for ( InstructionBlock next = block.NextSiblingBlock; next != null; next = next.NextSiblingBlock )
                    {
                        InstructionSequence sequence = next.FindFirstInstructionSequence();
                        if ( sequence != null )
                            return sequence;
                    }
                }

                return null;
            }
        }

        /// <summary>The previous sequence in the order of the method body, across blocks.</summary>
        public InstructionSequence PreviousDeepSequence
        {
            get
            {
                if ( this.PreviousSiblingSequence != null )
                    return this.PreviousSiblingSequence;

                for ( InstructionBlock block = this.ParentInstructionBlock; block != null; block = block.ParentBlock )
                {
                    for ( InstructionBlock previous = block.PreviousSiblingBlock; previous != null; previous = previous.PreviousSiblingBlock )
                    {
                        InstructionSequence sequence = previous.FindLastInstructionSequence();
                        if ( sequence != null )
                            return sequence;
                    }
                }

                return null;
            }
        }

        /// <summary>Removes the sequence from its block; it can be added again.</summary>
        public void Detach()
        {
            if ( this.ParentInstructionBlock == null )
                return;

            this.ParentInstructionBlock.RemoveInstructionSequence( this );
            this.ParentInstructionBlock = null;
            this.NextSiblingSequence = null;
            this.PreviousSiblingSequence = null;
        }

        /// <summary>
        /// Decodes the original IL range into instructions held by the sequence, so that it can be split or
        /// edited.
        /// </summary>
        internal List<Instruction> Materialize()
        {
            if ( this.Instructions == null )
            {
                List<Instruction> instructions = new List<Instruction>();
                int offset = this.StartOffset;
                while ( offset < this.EndOffset )
                {
                    instructions.Add( Instruction.Decode( this.MethodBody, ref offset ).Resolve() );
                }

                this.Instructions = instructions;
            }

            return this.Instructions;
        }

        /// <summary>
        /// Moves the instructions after the reader's current instruction into a new sequence that follows this
        /// one in its block, and returns it.
        /// </summary>
        public InstructionSequence SplitAfterReaderPosition( InstructionReader reader )
        {
            if ( reader.CurrentInstructionSequence != this )
                throw new ArgumentException( "The reader is not in this sequence.", nameof(reader) );

            int splitIndex = reader.CurrentInstructionIndex + 1;
            InstructionSequence after = this.SplitAt( splitIndex );
            reader.OnSequenceSplit( this, splitIndex );
            return after;
        }

        /// <summary>
        /// Cuts the sequence into the part before the reader's current instruction (this sequence), the current
        /// instruction alone, and the part after it.
        /// </summary>
        public void SplitAroundReaderPosition( InstructionReader reader, out InstructionSequence currentInstructionSequence,
                                               out InstructionSequence afterInstructionSequence )
        {
            if ( reader.CurrentInstructionSequence != this )
                throw new ArgumentException( "The reader is not in this sequence.", nameof(reader) );

            int index = reader.CurrentInstructionIndex;
            afterInstructionSequence = this.SplitAt( index + 1 );
            currentInstructionSequence = this.SplitAt( index );
            reader.OnSequenceSplit( this, index );
        }

        private InstructionSequence SplitAt( int index )
        {
            List<Instruction> instructions = this.Materialize();
            InstructionSequence newSequence = this.MethodBody.CreateInstructionSequence();
            newSequence.Instructions = instructions.GetRange( index, instructions.Count - index );
            instructions.RemoveRange( index, instructions.Count - index );

            this.ParentInstructionBlock?.AddInstructionSequence( newSequence, NodePosition.After, this );
            return newSequence;
        }

        public override string ToString() => "{" + this.Token + "}" + ( this.Comment != null ? " " + this.Comment : "" );
    }
}
