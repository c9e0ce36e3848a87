using System;
using System.Collections.Generic;
using PostSharp.Reflection;
using PostSharp.Sdk.Binary.Debug;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// The body of a method: a tree of <see cref="InstructionBlock"/>s whose leaves hold
    /// <see cref="InstructionSequence"/>s, the local variables, and the header settings (max stack, init locals).
    /// </summary>
    public sealed partial class MethodBodyDeclaration : Element
    {
        private readonly List<LocalVariableDeclaration> localVariables = new List<LocalVariableDeclaration>();
        private readonly List<InstructionSequence> instructionSequences = new List<InstructionSequence>();
        private Dictionary<int, InstructionSequence> originalSequences;
        private List<int> nullStateMachineFields;
        private InstructionBlock rootInstructionBlock;

        public MethodBodyDeclaration()
        {
            this.MaxStack = -1;
            this.InitLocalVariables = true;
        }

        /// <summary>The method that owns the body (its parent, set when the body is assigned to the method).</summary>
        public MethodDefDeclaration Method => this.Parent as MethodDefDeclaration;

        internal override Domain GetDomain() => this.Method?.Domain;

        public ModuleDeclaration Module => this.Method?.Module;

        public InstructionBlock RootInstructionBlock
        {
            get => this.rootInstructionBlock;
            set
            {
                if ( value != null && value.MethodBody != this )
                    throw new ArgumentException( "The block belongs to another method body." );
                if ( value != null && value.ParentBlock != null )
                    value.Detach();
                this.rootInstructionBlock = value;
            }
        }

        /// <summary>Maximal evaluation stack height; -1 when it has to be computed when the body is written.</summary>
        public int MaxStack { get; set; }

        public bool InitLocalVariables { get; set; }

        /// <summary>The IL bytes of the body as read from the assembly (<c>null</c> for a new body).</summary>
        public byte[] OriginalInstructions { get; internal set; }

        /// <summary>The sequence points of the body as read from the symbols.</summary>
        public SymbolSequencePoint[] OriginalSymbolSequencePoints { get; internal set; }

        public SymbolSequencePoint EntrySymbolSequencePoint { get; set; }

        public SymbolSequencePoint ExitSymbolSequencePoint { get; set; }

        public MethodDefDeclaration StateMachineMoveNextMethod { get; set; }

        public MethodDefDeclaration StateMachineKickoffMethod { get; set; }

        public CustomDebuggingInformation CustomDebuggingInformation { get; set; }

        /// <summary>Positions of state-machine fields that hold no hoisted local.</summary>
        public IEnumerable<int> NullStateMachineFields => (IEnumerable<int>) this.nullStateMachineFields ?? Array.Empty<int>();

        public bool HasNullStateMachineFields => this.nullStateMachineFields != null && this.nullStateMachineFields.Count > 0;

        public void AddNullStateMachineField( int fieldPosition )
        {
            if ( this.nullStateMachineFields == null )
                this.nullStateMachineFields = new List<int>();
            this.nullStateMachineFields.Add( fieldPosition );
        }

        private Dictionary<int, SymbolSequencePoint> originalSequencePointsByOffset;
        private int[] originalSequencePointOffsets;
        private HashSet<int> originalYieldOffsets, originalResumeOffsets;

        /// <summary>Sets the symbols of the original IL, which the instructions decoded from it then carry.</summary>
        internal void SetOriginalSymbols( SymbolSequencePoint[] sequencePoints, IEnumerable<int> yieldOffsets, IEnumerable<int> resumeOffsets )
        {
            this.OriginalSymbolSequencePoints = sequencePoints;
            this.originalSequencePointsByOffset = null;
            if ( sequencePoints != null )
            {
                this.originalSequencePointsByOffset = new Dictionary<int, SymbolSequencePoint>();
                foreach ( SymbolSequencePoint sequencePoint in sequencePoints )
                {
                    if ( !this.originalSequencePointsByOffset.ContainsKey( sequencePoint.Offset ) )
                        this.originalSequencePointsByOffset.Add( sequencePoint.Offset, sequencePoint );
                }

                this.originalSequencePointOffsets = new int[this.originalSequencePointsByOffset.Count];
                this.originalSequencePointsByOffset.Keys.CopyTo( this.originalSequencePointOffsets, 0 );
                Array.Sort( this.originalSequencePointOffsets );
            }

            this.originalYieldOffsets = yieldOffsets != null ? new HashSet<int>( yieldOffsets ) : null;
            this.originalResumeOffsets = resumeOffsets != null ? new HashSet<int>( resumeOffsets ) : null;
            this.OriginalAsyncSteppingInfo = yieldOffsets != null
                ? new AsyncSteppingInfo( new List<int>( yieldOffsets ), new List<int>( resumeOffsets ?? Array.Empty<int>() ) )
                : null;
        }

        /// <summary>The yield and resume offsets of an async <c>MoveNext</c> as read from the symbols (<c>null</c> without them).</summary>
        internal AsyncSteppingInfo OriginalAsyncSteppingInfo { get; private set; }

        /// <summary>Gives an instruction decoded at an offset of the original IL its symbols.</summary>
        internal void ApplyOriginalSymbols( Instruction instruction, int offset )
        {
            if ( this.originalSequencePointsByOffset != null && this.originalSequencePointsByOffset.TryGetValue( offset, out SymbolSequencePoint sequencePoint ) )
                instruction.SymbolSequencePoint = sequencePoint;

            if ( this.originalSequencePointOffsets != null )
            {
                // The last sequence point before the offset.
                int index = Array.BinarySearch( this.originalSequencePointOffsets, offset );
                int preceding = ( index >= 0 ? index : ~index ) - 1;
                if ( preceding >= 0 )
                    instruction.PrecedingSymbolSequencePoint = this.originalSequencePointsByOffset[this.originalSequencePointOffsets[preceding]];
            }

            if ( this.originalYieldOffsets != null && this.originalYieldOffsets.Contains( offset ) )
                instruction.IsAsyncYieldPoint = true;

            if ( this.originalResumeOffsets != null && this.originalResumeOffsets.Contains( offset ) )
                instruction.IsAsyncResumePoint = true;
        }

        /// <summary>Resolves the metadata tokens of the original IL (set by the reader of the body).</summary>
        internal IMethodBodyTokenResolver TokenResolver { get; set; }

        #region Blocks and sequences

        public int InstructionBlockCount { get; private set; }

        public int InstructionSequenceCount => this.instructionSequences.Count;

        /// <summary>Creates a detached block.</summary>
        public InstructionBlock CreateInstructionBlock()
        {
            return new InstructionBlock( this, this.InstructionBlockCount++ );
        }

        /// <summary>Creates a detached block covering a range of the original IL.</summary>
        internal InstructionBlock CreateInstructionBlock( int startOffset, int endOffset )
        {
            InstructionBlock block = this.CreateInstructionBlock();
            block.StartOffset = startOffset;
            block.EndOffset = endOffset;
            return block;
        }

        /// <summary>Creates an empty detached sequence.</summary>
        public InstructionSequence CreateInstructionSequence()
        {
            InstructionSequence sequence = new InstructionSequence( this ) { Instructions = new List<Instruction>() };
            this.RegisterInstructionSequence( sequence );
            return sequence;
        }

        /// <summary>Gives a token to a sequence; a sequence of the original IL is indexed by its start offset.</summary>
        internal void RegisterInstructionSequence( InstructionSequence sequence )
        {
            sequence.Token = this.instructionSequences.Count;
            this.instructionSequences.Add( sequence );

            if ( sequence.IsOriginal )
            {
                if ( this.originalSequences == null )
                    this.originalSequences = new Dictionary<int, InstructionSequence>();
                this.originalSequences[sequence.StartOffset] = sequence;
            }
        }

        internal void SetInstructionSequenceCapacity( int capacity )
        {
            if ( this.instructionSequences.Capacity < capacity )
                this.instructionSequences.Capacity = capacity;
        }

        /// <summary>The sequence that starts at an offset of the original IL (a branch target).</summary>
        internal InstructionSequence GetOriginalInstructionSequence( int offset )
        {
            if ( this.originalSequences == null || !this.originalSequences.TryGetValue( offset, out InstructionSequence sequence ) )
                throw new BadImageFormatException( string.Format( "No instruction sequence starts at offset 0x{0:x}.", offset ) );
            return sequence;
        }

        #endregion

        #region Local variables

        public int LocalVariableCount => this.localVariables.Count;

        /// <summary>One more than the greatest local variable ordinal.</summary>
        public int LocalVariableMaxOrdinal => this.localVariables.Count;

        public LocalVariableDeclaration CreateLocalVariable( ITypeSignature type )
        {
            LocalVariableDeclaration localVariable = new LocalVariableDeclaration( this, type, this.localVariables.Count );
            this.localVariables.Add( localVariable );
            return localVariable;
        }

        public LocalVariableDeclaration GetLocalVariable( int ordinal ) => this.GetLocalVariable( ordinal, true );

        /// <summary>The local variable of an ordinal; <c>null</c> (or an exception) when there is none.</summary>
        public LocalVariableDeclaration GetLocalVariable( int ordinal, bool throwIfMissing )
        {
            if ( ordinal >= 0 && ordinal < this.localVariables.Count )
                return this.localVariables[ordinal];

            if ( throwIfMissing )
                throw new ArgumentOutOfRangeException( nameof(ordinal), string.Format( "The method body has no local variable {0}.", ordinal ) );

            return null;
        }

        #endregion

        #region Readers

        /// <summary>Creates a reader; one that is not attached to blocks does not take the block of a sequence it enters.</summary>
        public InstructionReader CreateInstructionReader( bool attachToBlocks = true ) => new InstructionReader( this, attachToBlocks );

        /// <summary>A reader positioned on the whole original IL, whatever the blocks have become.</summary>
        public InstructionReader CreateOriginalInstructionReader()
        {
            InstructionReader reader = new InstructionReader( this, false );
            if ( this.OriginalInstructions != null )
            {
                InstructionSequence all = new InstructionSequence( this ) { StartOffset = 0, EndOffset = this.OriginalInstructions.Length };
                reader.EnterInstructionSequence( all );
            }
            else
            {
                reader.EnterInstructionSequence( new InstructionSequence( this ) { Instructions = new List<Instruction>() } );
            }

            return reader;
        }

        /// <summary>Walks the body, block by block and instruction by instruction, calling each visitor.</summary>
        public void Visit( IMethodBodyVisitor[] visitors, MethodBodyVisitLevel level = MethodBodyVisitLevel.Default )
        {
            if ( this.RootInstructionBlock == null )
                return;

            using ( InstructionReader reader = this.CreateInstructionReader() )
            {
                InstructionReaderExtensions.VisitBlockRecursive( this.RootInstructionBlock, reader, level, visitors, null );
            }
        }

        /// <summary>Calls <paramref name="instructionAction"/> on each instruction of the body, block by block, until it returns false.</summary>
        public void ForEachInstruction( Func<InstructionReader, bool> instructionAction )
        {
            if ( this.RootInstructionBlock == null )
                return;

            using ( InstructionReader reader = this.CreateInstructionReader() )
            {
                this.RootInstructionBlock.ForEachInstruction( reader, instructionAction );
            }
        }

        #endregion

        internal object ResolveToken( MetadataToken token ) => this.GetResolver().ResolveToken( token, this.Method );

        internal string ResolveUserString( MetadataToken token ) => this.GetResolver().ResolveUserString( token );

        private IMethodBodyTokenResolver GetResolver()
            => this.TokenResolver ?? throw new InvalidOperationException( "The method body was not read from a module: its tokens cannot be resolved." );

        public override string ToString() => "Body of " + this.Method;
    }

    /// <summary>
    /// What the module reader gives the method-body reader: the declarations behind the metadata tokens of IL.
    /// </summary>
    internal interface IMethodBodyTokenResolver
    {
        /// <summary>
        /// The declaration of a token of an IL operand or prefix: <see cref="IMethod"/>, <see cref="IField"/>,
        /// <see cref="ITypeSignature"/> or <see cref="StandaloneSignatureDeclaration"/>; <paramref name="method"/> gives
        /// the generic context.
        /// </summary>
        object ResolveToken( MetadataToken token, MethodDefDeclaration method );

        /// <summary>The string of a user-string token (<c>ldstr</c>).</summary>
        string ResolveUserString( MetadataToken token );

        /// <summary>The types of the local variables of a local-variable signature token (null token: none).</summary>
        IList<ITypeSignature> ResolveLocalVariableTypes( MetadataToken localVariableSignatureToken, MethodDefDeclaration method );

        /// <summary>The symbols of a method (sequence points, scopes, state-machine data), or <c>null</c> when the module has none.</summary>
        IDebugMethod GetDebugMethod( MethodDefDeclaration method );
    }
}
