using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.CodeModel.Symbols;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A node of the tree of a method body: either it holds child blocks, or it holds instruction sequences. A block
    /// is a lexical scope (local variable and constant symbols) and may be protected (it has exception handlers,
    /// whose handler and filter blocks are its following siblings).
    /// </summary>
    public sealed partial class InstructionBlock : IDebugLocalScopeMembers
    {
        private List<LocalVariableSymbol> localVariableSymbols;
        private List<LocalConstantSymbol> localConstantSymbols;
        private List<int> stateMachineFields;

        internal InstructionBlock( MethodBodyDeclaration methodBody, int token )
        {
            this.MethodBody = methodBody;
            this.Token = token;
        }

        public MethodBodyDeclaration MethodBody { get; }

        public Domain Domain => this.MethodBody.Domain;

        /// <summary>Index of the block in its method body, unique among its blocks (see <see cref="MethodBodyDeclaration.InstructionBlockCount"/>).</summary>
        public int Token { get; }

        public string Comment { get; set; }

        /// <summary>Offsets of the block in the original IL (only while the body is being read).</summary>
        internal int StartOffset { get; set; }

        internal int EndOffset { get; set; }

        #region Tree

        public InstructionBlock ParentBlock { get; private set; }

        /// <summary>The parent block, or the method body for its root block.</summary>
        public object Parent => (object) this.ParentBlock ?? ( this.MethodBody.RootInstructionBlock == this ? this.MethodBody : null );

        public InstructionBlock FirstChildBlock { get; private set; }

        public InstructionBlock LastChildBlock { get; private set; }

        public InstructionBlock NextSiblingBlock { get; private set; }

        public InstructionBlock PreviousSiblingBlock { get; private set; }

        public InstructionBlock NextSiblingInstructionBlock => this.NextSiblingBlock;

        public InstructionBlock PreviousSiblingInstructionBlock => this.PreviousSiblingBlock;

        public bool HasChildrenBlocks => this.FirstChildBlock != null;

        public InstructionSequence FirstInstructionSequence { get; private set; }

        public InstructionSequence LastInstructionSequence { get; private set; }

        public bool HasInstructionSequences => this.FirstInstructionSequence != null;

        private bool isDeleted;

        /// <summary>
        /// Whether the block is in the tree of its method body (it is the root or has a parent); a deleted block is not,
        /// though it keeps its former parent.
        /// </summary>
        public bool IsAttached => !this.isDeleted && ( this.ParentBlock != null || this.MethodBody.RootInstructionBlock == this );

        /// <summary>
        /// Adds a child block. With <paramref name="block"/> <c>null</c>, a new block is created. A block that has
        /// a parent is moved.
        /// </summary>
        public InstructionBlock AddChildBlock( InstructionBlock block = null, NodePosition position = NodePosition.After,
                                               InstructionBlock referenceBlock = null )
        {
            if ( block == null )
                block = this.MethodBody.CreateInstructionBlock();
            else if ( block.MethodBody != this.MethodBody )
                throw new ArgumentException( "The block belongs to another method body.", nameof(block) );

            if ( this.HasInstructionSequences )
                throw new InvalidOperationException( "A block that has instruction sequences cannot have child blocks." );

            if ( block.ParentBlock != null )
                block.Detach();
            else if ( this.MethodBody.RootInstructionBlock == block )
                this.MethodBody.RootInstructionBlock = null;

            if ( referenceBlock != null && referenceBlock.ParentBlock != this )
                throw new ArgumentException( "The reference block is not a child of this block.", nameof(referenceBlock) );

            InstructionBlock previous, next;
            if ( position == NodePosition.After )
            {
                previous = referenceBlock ?? this.LastChildBlock;
                next = previous?.NextSiblingBlock;
            }
            else
            {
                next = referenceBlock ?? this.FirstChildBlock;
                previous = next?.PreviousSiblingBlock;
            }

            block.ParentBlock = this;
            block.PreviousSiblingBlock = previous;
            block.NextSiblingBlock = next;

            if ( previous != null )
                previous.NextSiblingBlock = block;
            else
                this.FirstChildBlock = block;

            if ( next != null )
                next.PreviousSiblingBlock = block;
            else
                this.LastChildBlock = block;

            return block;
        }

        /// <summary>Moves a block (attached anywhere or detached) into this block.</summary>
        public void MoveInstructionBlock( InstructionBlock block, NodePosition position = NodePosition.After, InstructionBlock referenceBlock = null )
        {
            this.AddChildBlock( block, position, referenceBlock );
        }

        /// <summary>
        /// Removes the block from its parent; it keeps its content and can be added again.
        /// </summary>
        public void Detach()
        {
            InstructionBlock parent = this.ParentBlock;
            if ( this.isDeleted )
            {
                // A deleted block is in no list any more; it only forgets its former parent.
                this.isDeleted = false;
                this.ParentBlock = null;
                return;
            }

            if ( parent == null )
            {
                if ( this.MethodBody.RootInstructionBlock == this )
                    this.MethodBody.RootInstructionBlock = null;
                return;
            }

            if ( this.PreviousSiblingBlock != null )
                this.PreviousSiblingBlock.NextSiblingBlock = this.NextSiblingBlock;
            else
                parent.FirstChildBlock = this.NextSiblingBlock;

            if ( this.NextSiblingBlock != null )
                this.NextSiblingBlock.PreviousSiblingBlock = this.PreviousSiblingBlock;
            else
                parent.LastChildBlock = this.PreviousSiblingBlock;

            this.ParentBlock = null;
            this.NextSiblingBlock = null;
            this.PreviousSiblingBlock = null;
        }

        /// <summary>
        /// Removes the block from the tree for good, with the exception handler it belongs to; it keeps its former
        /// parent, so that a walk that stood on it can go on from there.
        /// </summary>
        public void Delete()
        {
            if ( this.ParentExceptionHandler != null )
                this.ParentExceptionHandler.TryBlock?.RemoveExceptionHandler( this.ParentExceptionHandler );

            InstructionBlock formerParent = this.ParentBlock;
            this.Detach();
            this.ParentBlock = formerParent;
            this.isDeleted = formerParent != null;
        }

        /// <summary>
        /// Puts a new block in the place of this one and this one into it; returns the new block.
        /// </summary>
        public InstructionBlock Nest()
        {
            InstructionBlock newBlock = this.MethodBody.CreateInstructionBlock();
            InstructionBlock parent = this.ParentBlock;

            if ( parent != null )
            {
                parent.AddChildBlock( newBlock, NodePosition.Before, this );
                newBlock.AddChildBlock( this );
            }
            else
            {
                bool isRoot = this.MethodBody.RootInstructionBlock == this;
                newBlock.AddChildBlock( this );
                if ( isRoot )
                    this.MethodBody.RootInstructionBlock = newBlock;
            }

            return newBlock;
        }

        /// <summary>
        /// Adds a sequence to the block. A sequence that is in a block is moved.
        /// </summary>
        public InstructionSequence AddInstructionSequence( InstructionSequence sequence = null, NodePosition position = NodePosition.After,
                                                           InstructionSequence relatedInstructionSequence = null )
        {
            if ( sequence == null )
                sequence = this.MethodBody.CreateInstructionSequence();
            else if ( sequence.MethodBody != this.MethodBody )
                throw new ArgumentException( "The sequence belongs to another method body.", nameof(sequence) );

            if ( this.HasChildrenBlocks )
                throw new InvalidOperationException( "A block that has child blocks cannot have instruction sequences." );

            if ( relatedInstructionSequence != null && relatedInstructionSequence.ParentInstructionBlock != this )
                throw new ArgumentException( "The reference sequence is not in this block.", nameof(relatedInstructionSequence) );

            sequence.Detach();

            InstructionSequence previous, next;
            if ( position == NodePosition.After )
            {
                previous = relatedInstructionSequence ?? this.LastInstructionSequence;
                next = previous?.NextSiblingSequence;
            }
            else
            {
                next = relatedInstructionSequence ?? this.FirstInstructionSequence;
                previous = next?.PreviousSiblingSequence;
            }

            sequence.ParentInstructionBlock = this;
            sequence.PreviousSiblingSequence = previous;
            sequence.NextSiblingSequence = next;

            if ( previous != null )
                previous.NextSiblingSequence = sequence;
            else
                this.FirstInstructionSequence = sequence;

            if ( next != null )
                next.PreviousSiblingSequence = sequence;
            else
                this.LastInstructionSequence = sequence;

            return sequence;
        }

        public void MoveInstructionSequence( InstructionSequence sequence, NodePosition position, InstructionSequence referenceSequence )
        {
            this.AddInstructionSequence( sequence, position, referenceSequence );
        }

        internal void RemoveInstructionSequence( InstructionSequence sequence )
        {
            if ( sequence.PreviousSiblingSequence != null )
                sequence.PreviousSiblingSequence.NextSiblingSequence = sequence.NextSiblingSequence;
            else
                this.FirstInstructionSequence = sequence.NextSiblingSequence;

            if ( sequence.NextSiblingSequence != null )
                sequence.NextSiblingSequence.PreviousSiblingSequence = sequence.PreviousSiblingSequence;
            else
                this.LastInstructionSequence = sequence.PreviousSiblingSequence;
        }

        /// <summary>The first sequence of the block or of its first descendant that has one.</summary>
        public InstructionSequence FindFirstInstructionSequence()
        {
            if ( this.HasInstructionSequences )
                return this.FirstInstructionSequence;

            for ( InstructionBlock child = this.FirstChildBlock; child != null; child = child.NextSiblingBlock )
            {
                InstructionSequence sequence = child.FindFirstInstructionSequence();
                if ( sequence != null )
                    return sequence;
            }

            return null;
        }

        /// <summary>The last sequence of the block or of its last descendant that has one.</summary>
        public InstructionSequence FindLastInstructionSequence()
        {
            if ( this.HasInstructionSequences )
                return this.LastInstructionSequence;

            for ( InstructionBlock child = this.LastChildBlock; child != null; child = child.PreviousSiblingBlock )
            {
                InstructionSequence sequence = child.FindLastInstructionSequence();
                if ( sequence != null )
                    return sequence;
            }

            return null;
        }

        /// <summary>How the original range of this block relates to the range [<paramref name="start"/>, <paramref name="end"/>).</summary>
        internal InstructionBlockRelation Compares( int start, int end )
        {
            if ( start == this.StartOffset && end == this.EndOffset )
                return InstructionBlockRelation.IsEqual;
            if ( end <= this.StartOffset || start >= this.EndOffset )
                return InstructionBlockRelation.IsDisjoint;
            if ( start >= this.StartOffset && end <= this.EndOffset )
                return InstructionBlockRelation.Contains;
            if ( start <= this.StartOffset && end >= this.EndOffset )
                return InstructionBlockRelation.IsContained;
            return InstructionBlockRelation.Intersects;
        }

        /// <summary>Whether an original offset lies in the block; an end offset may equal the block's end.</summary>
        internal bool Contains( int offset, bool isEnd )
        {
            return isEnd ? offset > this.StartOffset && offset <= this.EndOffset : offset >= this.StartOffset && offset < this.EndOffset;
        }

        #endregion

        #region Exception handlers

        public ExceptionHandler FirstExceptionHandler { get; private set; }

        public ExceptionHandler LastExceptionHandler { get; private set; }

        public bool HasExceptionHandlers => this.FirstExceptionHandler != null;

        /// <summary>Whether the block is protected by exception handlers (a try block).</summary>
        public bool IsProtected => this.HasExceptionHandlers;

        /// <summary>The handler of which this block is the handler or filter block.</summary>
        public ExceptionHandler ParentExceptionHandler { get; private set; }

        public bool IsExceptionHandler => this.ParentExceptionHandler != null;

        /// <summary>Whether the block is the catch handler that the async stepping information points at.</summary>
        public bool IsAsyncCatchHandler { get; set; }

        public ExceptionHandler AddExceptionHandlerCatch( ITypeSignature catchType, InstructionBlock handlerBlock,
                                                          NodePosition position = NodePosition.After, ExceptionHandler referenceHandler = null )
            => this.AddExceptionHandler( ExceptionHandlingClauseOptions.Clause, handlerBlock, null, catchType, position, referenceHandler );

        public ExceptionHandler AddExceptionHandlerFinally( InstructionBlock handlerBlock, NodePosition position = NodePosition.After,
                                                            ExceptionHandler referenceHandler = null )
            => this.AddExceptionHandler( ExceptionHandlingClauseOptions.Finally, handlerBlock, null, null, position, referenceHandler );

        public ExceptionHandler AddExceptionHandlerFault( InstructionBlock handlerBlock, NodePosition position = NodePosition.After,
                                                          ExceptionHandler referenceHandler = null )
            => this.AddExceptionHandler( ExceptionHandlingClauseOptions.Fault, handlerBlock, null, null, position, referenceHandler );

        public ExceptionHandler AddExceptionHandlerFilter( InstructionBlock handlerBlock, InstructionBlock filterBlock,
                                                           NodePosition position = NodePosition.After, ExceptionHandler referenceHandler = null )
            => this.AddExceptionHandler( ExceptionHandlingClauseOptions.Filter, handlerBlock, filterBlock, null, position, referenceHandler );

        private ExceptionHandler AddExceptionHandler( ExceptionHandlingClauseOptions options, InstructionBlock handlerBlock,
                                                      InstructionBlock filterBlock, ITypeSignature catchType, NodePosition position,
                                                      ExceptionHandler referenceHandler )
        {
            if ( handlerBlock == null )
                throw new ArgumentNullException( nameof(handlerBlock) );

            if ( options == ExceptionHandlingClauseOptions.Filter && filterBlock == null )
                throw new ArgumentNullException( nameof(filterBlock) );

            ExceptionHandler handler = new ExceptionHandler( options, handlerBlock, filterBlock, catchType ) { TryBlock = this };

            ExceptionHandler previous, next;
            if ( position == NodePosition.After )
            {
                previous = referenceHandler ?? this.LastExceptionHandler;
                next = previous?.NextSiblingExceptionHandler;
            }
            else
            {
                next = referenceHandler ?? this.FirstExceptionHandler;
                previous = next?.PreviousSiblingExceptionHandler;
            }

            handler.PreviousSiblingExceptionHandler = previous;
            handler.NextSiblingExceptionHandler = next;
            if ( previous != null )
                previous.NextSiblingExceptionHandler = handler;
            else
                this.FirstExceptionHandler = handler;
            if ( next != null )
                next.PreviousSiblingExceptionHandler = handler;
            else
                this.LastExceptionHandler = handler;

            // Detached handler and filter blocks take their place after the try block and its earlier handlers,
            // where the IL stream has them; blocks already in the tree stay where they are.
            if ( filterBlock != null && !filterBlock.IsAttached )
                this.InsertAfterHandlers( filterBlock, previous );
            filterBlock?.SetParentExceptionHandler( handler );

            if ( !handlerBlock.IsAttached )
                this.InsertAfterHandlers( handlerBlock, previous, filterBlock );
            handlerBlock.SetParentExceptionHandler( handler );

            return handler;
        }

        private void InsertAfterHandlers( InstructionBlock block, ExceptionHandler previousHandler, InstructionBlock after = null )
        {
            if ( this.ParentBlock == null )
                throw new InvalidOperationException( "A block that has no parent cannot get exception handlers." );

            InstructionBlock reference = after ?? previousHandler?.HandlerBlock ?? this;
            if ( reference.ParentBlock != this.ParentBlock )
                reference = this;

            this.ParentBlock.AddChildBlock( block, NodePosition.After, reference );
        }

        private void SetParentExceptionHandler( ExceptionHandler handler ) => this.ParentExceptionHandler = handler;

        internal void RemoveExceptionHandler( ExceptionHandler handler )
        {
            if ( handler.PreviousSiblingExceptionHandler != null )
                handler.PreviousSiblingExceptionHandler.NextSiblingExceptionHandler = handler.NextSiblingExceptionHandler;
            else
                this.FirstExceptionHandler = handler.NextSiblingExceptionHandler;

            if ( handler.NextSiblingExceptionHandler != null )
                handler.NextSiblingExceptionHandler.PreviousSiblingExceptionHandler = handler.PreviousSiblingExceptionHandler;
            else
                this.LastExceptionHandler = handler.PreviousSiblingExceptionHandler;

            handler.HandlerBlock.ParentExceptionHandler = null;
            if ( handler.FilterBlock != null )
                handler.FilterBlock.ParentExceptionHandler = null;
        }

        #endregion

        #region Symbols

        /// <summary>
        /// Creates a local variable in the method body and a symbol for it in this block.
        /// </summary>
        public LocalVariableSymbol DefineLocalVariable( ITypeSignature type, string name )
        {
            LocalVariableDeclaration localVariable = this.MethodBody.CreateLocalVariable( type );
            LocalVariableSymbol symbol = new LocalVariableSymbol( localVariable, name );
            this.AddLocalVariableSymbol( symbol );
            return symbol;
        }

        public void AddLocalVariableSymbol( LocalVariableSymbol symbol )
        {
            if ( this.localVariableSymbols == null )
                this.localVariableSymbols = new List<LocalVariableSymbol>();

            this.localVariableSymbols.Add( symbol );
            symbol.Parent = this;
        }

        public bool HasLocalVariableSymbols => this.localVariableSymbols != null && this.localVariableSymbols.Count > 0;

        public int LocalVariableSymbolCount => this.localVariableSymbols?.Count ?? 0;

        public LocalVariableSymbol GetLocalVariableSymbol( int index ) => this.localVariableSymbols[index];

        public IEnumerable<LocalVariableSymbol> LocalVariableSymbols
            => (IEnumerable<LocalVariableSymbol>) this.localVariableSymbols ?? Array.Empty<LocalVariableSymbol>();

        /// <summary>The symbol of this block for a local variable ordinal, or <c>null</c>.</summary>
        internal LocalVariableSymbol FindLocalVariableSymbol( int ordinal )
        {
            if ( this.localVariableSymbols != null )
            {
                foreach ( LocalVariableSymbol symbol in this.localVariableSymbols )
                {
                    if ( symbol.LocalVariable.Ordinal == ordinal )
                        return symbol;
                }
            }

            return null;
        }

        public LocalConstantSymbol AddLocalConstantSymbol( string name, ITypeSignature type, object value )
        {
            LocalConstantSymbol symbol = new LocalConstantSymbol( name, null, value ) { Type = type };

            if ( this.localConstantSymbols == null )
                this.localConstantSymbols = new List<LocalConstantSymbol>();

            this.localConstantSymbols.Add( symbol );
            return symbol;
        }

        public bool HasLocalConstantSymbols => this.localConstantSymbols != null && this.localConstantSymbols.Count > 0;

        public int LocalConstantSymbolCount => this.localConstantSymbols?.Count ?? 0;

        public LocalConstantSymbol GetLocalConstantSymbol( int index ) => this.localConstantSymbols[index];

        /// <summary>Positions of the state-machine fields that hold hoisted locals of this scope.</summary>
        public IEnumerable<int> StateMachineFields => (IEnumerable<int>) this.stateMachineFields ?? Array.Empty<int>();

        public bool HasStateMachineFields => this.stateMachineFields != null && this.stateMachineFields.Count > 0;

        public void AddStateMachineField( int fieldPosition )
        {
            if ( this.stateMachineFields == null )
                this.stateMachineFields = new List<int>();

            this.stateMachineFields.Add( fieldPosition );
        }

        public CustomDebuggingInformation CustomDebuggingInformation { get; set; }

        IReadOnlyList<IDebugLocalVariable> IDebugLocalScopeMembers.Variables
            => (IReadOnlyList<IDebugLocalVariable>) this.localVariableSymbols ?? Array.Empty<IDebugLocalVariable>();

        IReadOnlyList<IDebugLocalConstant> IDebugLocalScopeMembers.Constants
            => (IReadOnlyList<IDebugLocalConstant>) this.localConstantSymbols ?? Array.Empty<IDebugLocalConstant>();

        /// <summary>Appends a chain of custom debugging information to the block's chain.</summary>
        internal void InsertCustomDebuggingInformation( CustomDebuggingInformation information )
        {
            if ( information == null )
                return;

            if ( this.CustomDebuggingInformation == null )
                this.CustomDebuggingInformation = information;
            else
                this.CustomDebuggingInformation.FindLast().Next = information;
        }

        #endregion

        public override string ToString()
            => "{" + this.Token + "}" + ( this.Comment != null ? " " + this.Comment : "" );
    }
}
