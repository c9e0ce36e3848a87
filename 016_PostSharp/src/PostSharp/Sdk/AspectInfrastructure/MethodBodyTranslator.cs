/*
 * Copies a tree of instruction blocks from one method body into another and rewrites operands
 * along the way. Translate detaches the source block and walks it recursively. Each block gets a
 * new block in the target body, with its local variable symbols re-created, its children or
 * sequences copied, and its exception handlers rebuilt. Instructions are replayed from one shared
 * reader into a nested writer. That writer sends types, methods, fields and argument access
 * through abstract members that subclasses supply. Target sequences and locals are created on
 * first use and cached by token or ordinal, so forward references and later uses meet the same
 * target object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.AspectInfrastructure
{
	/// <summary>
	/// Subclasses decide how arguments, the instance, types, methods and fields of the source map
	/// into the target body; everything else is copied structurally here.
	/// </summary>
	internal abstract class MethodBodyTranslator : IDisposable
	{
		/// <summary>
		/// Filled while blocks are walked, before their sequences are replayed, so symbol-based
		/// local accesses inside a block find their copy; Dictionary.Add throws if the same source
		/// symbol is mapped twice.
		/// </summary>
		private readonly Dictionary<LocalVariableSymbol, LocalVariableSymbol> localVariableSymbolMap =
		new Dictionary<LocalVariableSymbol, LocalVariableSymbol>();

		private readonly MethodBodyDeclaration sourceMethodBody;
		private readonly MethodBodyDeclaration targetMethodBody;
		/// <summary>
		/// These three arrays are indexed by source token or ordinal; a null slot means no target
		/// object has been created for it yet.
		/// </summary>
		private readonly InstructionBlock[] blockMap;
		private readonly InstructionSequence[] sequenceMap;
		private readonly LocalVariableDeclaration[] localVariableMap;
		private readonly InstructionReader instructionReader;
		private readonly TranslatingInstructionWriter instructionWriter;

		protected MethodBodyTranslator( MethodBodyDeclaration sourceMethodBody, MethodBodyDeclaration targetMethodBody )
		{
			this.sourceMethodBody = sourceMethodBody;
			this.targetMethodBody = targetMethodBody;
			// One reader serves the whole walk, so its Enter and Leave calls must nest in strict
			// pairs.
			this.instructionReader = sourceMethodBody.CreateInstructionReader();
			this.instructionWriter = new TranslatingInstructionWriter( this );
			this.sequenceMap = new InstructionSequence[sourceMethodBody.InstructionSequenceCount];
			this.localVariableMap = new LocalVariableDeclaration[sourceMethodBody.LocalVariableMaxOrdinal];
			this.blockMap = new InstructionBlock[sourceMethodBody.InstructionBlockCount];
		}

		/// <summary>
		/// The source block is first removed from its parent, then copied as a root; the returned
		/// block has no parent and the caller must place it in the target body.
		/// </summary>
		protected InstructionBlock Translate( InstructionBlock instructionBlock )
		{
			instructionBlock.Detach();

			return this.TranslateInstructionBlock( instructionBlock, null );

		}

		/// <summary>
		/// Recursive: creates the target block, copies symbols, then either child blocks or
		/// instruction sequences, leaves the reader, and finally rebuilds exception handlers;
		/// returns the new block.
		/// </summary>
		private InstructionBlock TranslateInstructionBlock( InstructionBlock instructionBlock, InstructionBlock newParentBlock )
		{
			instructionReader.EnterInstructionBlock( instructionBlock );
			InstructionBlock newBlock = this.targetMethodBody.CreateInstructionBlock();
			this.blockMap[instructionBlock.Token] = newBlock;

			// Only ordinary child blocks get a parent here; roots and handler or filter blocks
			// receive null and are attached by the AddExceptionHandler calls below.
			if ( newParentBlock != null )
				newParentBlock.AddChildBlock( newBlock, NodePosition.After, null );

			// Translate local var symbols.
			int i;
			for ( i = 0; i < instructionBlock.LocalVariableSymbolCount; i++ )
			{
				LocalVariableSymbol originalSymbol = instructionBlock.GetLocalVariableSymbol( i );
				// Locals are translated by ordinal, so two symbols over the same source local
				// share one target local.
				LocalVariableSymbol newSymbol = new LocalVariableSymbol( this.GetTranslatedLocalVariable( originalSymbol.LocalVariable.Ordinal ), originalSymbol.Name );
				newBlock.AddLocalVariableSymbol( newSymbol );
				this.localVariableSymbolMap.Add( originalSymbol, newSymbol );
			}

			// Sequences are read only when the block has no child blocks.
			if ( instructionBlock.HasChildrenBlocks )
			{
				InstructionBlock child = instructionBlock.FirstChildBlock;
				do
				{
					// Handler blocks are skipped here because the exception handler loop below
					// translates them and attaches them as handlers rather than as plain children.
					if ( !child.IsExceptionHandler )
						this.TranslateInstructionBlock( child, newBlock );
					child = child.NextSiblingBlock;
				} while ( child != null );
			}
			else if ( instructionBlock.HasInstructionSequences )
			{
				InstructionSequence sequence = instructionBlock.FirstInstructionSequence;
				do
				{
					// May return a copy already created by an earlier branch or switch that
					// targeted this sequence; placing that same object here makes those jumps land
					// on the copied code.
					InstructionSequence newSequence = this.GetTranslatedInstructionSequence( sequence );
					newBlock.AddInstructionSequence( newSequence, NodePosition.After, null );
					this.TranslateInstructionSequence( sequence, newSequence );

					sequence = sequence.NextSiblingSequence;

				} while ( sequence != null );
			}

			// Left before the handlers are processed, because each handler recursion enters its
			// own block on the same reader.
			this.instructionReader.LeaveInstructionBlock();

			// Add exception handlers.
			if ( instructionBlock.HasExceptionHandlers )
			{
				ExceptionHandler exceptionHandler = instructionBlock.FirstExceptionHandler;

				while ( exceptionHandler != null )
				{
					// We do not assume that we have a synthetic instruction block around the filter
					// or exception handlers.

					InstructionBlock handlerBlock = this.TranslateInstructionBlock( exceptionHandler.HandlerBlock, null );

					// Clause is a typed catch; its catch type is passed on as is, without going
					// through Translate.
					switch ( exceptionHandler.Options)
					{
						case ExceptionHandlingClauseOptions.Clause:
							newBlock.AddExceptionHandlerCatch( exceptionHandler.CatchType, handlerBlock, NodePosition.After, null );
							break;

						case ExceptionHandlingClauseOptions.Fault:
							newBlock.AddExceptionHandlerFault( handlerBlock, NodePosition.After, null );
							break;

						case ExceptionHandlingClauseOptions.Filter:
							// The filter block is translated after the handler block, each as a
							// separate root.
							InstructionBlock filterBlock = this.TranslateInstructionBlock( exceptionHandler.FilterBlock, null );
							newBlock.AddExceptionHandlerFilter( handlerBlock, filterBlock, NodePosition.After, null );
							break;

						case ExceptionHandlingClauseOptions.Finally:
							newBlock.AddExceptionHandlerFinally( handlerBlock, NodePosition.After, null );
							break;

					}

					exceptionHandler = exceptionHandler.NextSiblingExceptionHandler;
				}
			}

			return newBlock;
		}

		/// <summary>
		/// Each source instruction writes itself into the translating writer, whose Emit overrides
		/// rewrite the operands before passing them to the inner writer bound to newSequence.
		/// </summary>
		private void TranslateInstructionSequence( InstructionSequence sequence, InstructionSequence newSequence )
		{

			this.instructionReader.EnterInstructionSequence( sequence );
			instructionWriter.AttachInstructionSequence( newSequence );
			while ( this.instructionReader.ReadInstruction() )
				this.instructionReader.CurrentInstruction.Write( this.instructionWriter );
			instructionWriter.DetachInstructionSequence();

			this.instructionReader.LeaveInstructionSequence();

		}

		/// <summary>
		/// Only the writer is released; the reader is not disposed here.
		/// </summary>
		public void Dispose()
		{
			this.instructionWriter.Dispose();
		}

		/// <summary>
		/// Lazy creation: if sequence A branches forward to C, C's copy is created when the branch
		/// is written, and the same object is returned when the walk reaches C and adds it to its
		/// block.
		/// </summary>
		private InstructionSequence GetTranslatedInstructionSequence( InstructionSequence sequence )
		{
			InstructionSequence newSequence = this.sequenceMap[sequence.Token];
			if ( newSequence == null )
				this.sequenceMap[sequence.Token] = newSequence = this.targetMethodBody.CreateInstructionSequence();

			return newSequence;
		}

		/// <summary>
		/// For example, the first stloc.2 creates a target local of the translated type, and later
		/// ldloc.2 reuses it; the target ordinal can differ from 2.
		/// </summary>
		private LocalVariableDeclaration GetTranslatedLocalVariable( int ordinal )
		{
			LocalVariableDeclaration newLocalVariable = this.localVariableMap[ordinal];
			if ( newLocalVariable == null )
				this.localVariableMap[ordinal] = newLocalVariable =
				this.targetMethodBody.CreateLocalVariable( this.Translate( this.sourceMethodBody.GetLocalVariable( ordinal ).Type ) );

			return newLocalVariable;
		}

		protected abstract void EmitLoadArgumentAddress( int ordinal, InstructionWriter writer );
		protected abstract void EmitStoreArgument( int ordinal, InstructionWriter writer );
		protected abstract void EmitLoadInstance( InstructionWriter writer );
		/// <summary>
		/// Receives a zero-based parameter position; for instance methods the ldarg shortcuts have
		/// already removed the implicit this slot.
		/// </summary>
		protected abstract void EmitLoadArgument( int index, InstructionWriter writer );
		protected abstract ITypeSignature Translate( ITypeSignature typeSignature );
		protected abstract IMethod Translate( IMethod method );
		protected abstract IField Translate( IField field );

		/// <summary>
		/// Sits between each source instruction's Write call and an inner InstructionWriter
		/// attached to the current target sequence; operands tied to the source body are rewritten,
		/// others pass through.
		/// </summary>
		private class TranslatingInstructionWriter : BaseInstructionWriter, IDisposable
		{
			private readonly MethodBodyTranslator translator;
			private readonly InstructionWriter instructionWriter;

			public TranslatingInstructionWriter( MethodBodyTranslator translator )
			{
				this.translator = translator;
				instructionWriter = new InstructionWriter();
			}

			public override void EmitPrefix( InstructionPrefixes prefix )
			{
				instructionWriter.EmitPrefix( prefix );
			}

			public override void EmitPrefixType( OpCodeNumber prefix, ITypeSignature type )
			{
				instructionWriter.EmitPrefixType( prefix, this.translator.Translate( type ) );
			}

			public override void EmitInstruction( OpCodeNumber code )
			{
				// The shortcut forms carry their index in the opcode, so they are expanded to go
				// through argument or local translation; every other operand-less opcode is copied
				// unchanged.
				switch ( code )
				{
					case OpCodeNumber.Ldarg_0:
						this.EmitLoadArgument( 0 );
						break;

					case OpCodeNumber.Ldarg_1:
						this.EmitLoadArgument( 1 );
						break;

					case OpCodeNumber.Ldarg_2:
						this.EmitLoadArgument( 2 );
						break;

					case OpCodeNumber.Ldarg_3:
						this.EmitLoadArgument( 3 );
						break;

					case OpCodeNumber.Ldloc_0:
						EmitInstructionLocalVariable( OpCodeNumber.Ldloc, 0 );
						break;

					case OpCodeNumber.Ldloc_1:
						EmitInstructionLocalVariable( OpCodeNumber.Ldloc, 1 );
						break;

					case OpCodeNumber.Ldloc_2:
						EmitInstructionLocalVariable( OpCodeNumber.Ldloc, 2 );
						break;

					case OpCodeNumber.Ldloc_3:
						EmitInstructionLocalVariable( OpCodeNumber.Ldloc, 3 );
						break;

					case OpCodeNumber.Stloc_0:
						EmitInstructionLocalVariable( OpCodeNumber.Stloc, 0 );
						break;

					case OpCodeNumber.Stloc_1:
						EmitInstructionLocalVariable( OpCodeNumber.Stloc, 1 );
						break;

					case OpCodeNumber.Stloc_2:
						EmitInstructionLocalVariable( OpCodeNumber.Stloc, 2 );
						break;

					case OpCodeNumber.Stloc_3:
						EmitInstructionLocalVariable( OpCodeNumber.Stloc, 3 );
						break;

					default:
						this.instructionWriter.EmitInstruction( code );
						break;
				}
			}

			private void EmitLoadArgument( int index )
			{
				// The check uses the method that owns the sequence being read. For example, in an
				// instance method ldarg.0 becomes EmitLoadInstance and ldarg.2 becomes
				// EmitLoadArgument(1).
				if ( this.translator.instructionReader.CurrentInstructionSequence.MethodBody.Method.IsStatic )
				{
					this.translator.EmitLoadArgument( index, this.instructionWriter );
				}
				else if ( index == 0 )
				{
					this.translator.EmitLoadInstance( this.instructionWriter );
				}
				else
				{
					this.translator.EmitLoadArgument( index - 1, this.instructionWriter );
				}
			}

			public override void EmitInstructionField( OpCodeNumber code, IField field )
			{
				instructionWriter.EmitInstructionField( code, this.translator.Translate( field ) );
			}

			public override void EmitInstructionByte( OpCodeNumber code, byte operand )
			{
				instructionWriter.EmitInstructionByte( code, operand );
			}

			public override void EmitInstructionInt64( OpCodeNumber code, long operand )
			{
				instructionWriter.EmitInstructionInt64( code, operand );
			}

			public override void EmitInstructionInt32( OpCodeNumber code, int operand )
			{
				instructionWriter.EmitInstructionInt32( code, operand );
			}

			public override void EmitInstructionInt16( OpCodeNumber code, short operand )
			{
				instructionWriter.EmitInstructionInt16( code, operand );
			}

			public override void EmitInstructionSingle( OpCodeNumber code, float operand )
			{
				instructionWriter.EmitInstructionSingle( code, operand );
			}

			public override void EmitInstructionDouble( OpCodeNumber code, double operand )
			{
				instructionWriter.EmitInstructionDouble( code, operand );
			}

			public override void EmitInstructionString( OpCodeNumber code, LiteralString operand )
			{
				instructionWriter.EmitInstructionString( code, operand );
			}

			public override void EmitInstructionMethod( OpCodeNumber code, IMethod method )
			{
				instructionWriter.EmitInstructionMethod( code, this.translator.Translate( method ) );
			}

			/// <summary>
			/// Each switch target is resolved the same lazy way as a branch target, so order and
			/// count are kept.
			/// </summary>
			public override void EmitSwitchInstruction( InstructionSequence[] switchTargets )
			{
				InstructionSequence[] translatedSequences = new InstructionSequence[switchTargets.Length];
				for ( int i = 0; i < translatedSequences.Length; i++ )
					translatedSequences[i] = this.translator.GetTranslatedInstructionSequence( switchTargets[i] );

				instructionWriter.EmitSwitchInstruction( translatedSequences );
			}

			public override void EmitInstructionType( OpCodeNumber code, ITypeSignature type )
			{
				instructionWriter.EmitInstructionType( code, this.translator.Translate( type ) );
			}

			public override void EmitInstructionParameter( OpCodeNumber code, ParameterDeclaration parameter )
			{
				// Parameter ordinals go to the hooks as they are, with no adjustment for static or
				// instance methods.
				switch ( code )
				{
					case OpCodeNumber.Ldarg:
					case OpCodeNumber.Ldarg_S:
						this.translator.EmitLoadArgument( parameter.Ordinal, this.instructionWriter );
						break;

					case OpCodeNumber.Starg:
					case OpCodeNumber.Starg_S:
						this.translator.EmitStoreArgument( parameter.Ordinal, this.instructionWriter );
						break;

					case OpCodeNumber.Ldarga:
					case OpCodeNumber.Ldarga_S:
						this.translator.EmitLoadArgumentAddress( parameter.Ordinal, this.instructionWriter );
						break;
				}
			}

			/// <summary>
			/// For example, stloc.1 whose local maps to a target local with ordinal 5 is written as
			/// Stloc with a 16-bit operand of 5. Short forms are widened because the new ordinal
			/// may not fit in a byte.
			/// </summary>
			private void EmitInstructionLocalVariable( OpCodeNumber opCode, int ordinal )
			{
				LocalVariableDeclaration newLocalVariable = this.translator.GetTranslatedLocalVariable( ordinal );
				int newOrdinal = newLocalVariable.Ordinal;

				switch ( opCode )
				{
					case OpCodeNumber.Ldloc_S:
						opCode = OpCodeNumber.Ldloc;
						break;

					case OpCodeNumber.Ldloca_S:
						opCode = OpCodeNumber.Ldloca;
						break;

					case OpCodeNumber.Stloc_S:
						opCode = OpCodeNumber.Stloc;
						break;
				}

				instructionWriter.EmitInstructionInt16( opCode, (short) newOrdinal );
			}



			public override void EmitInstructionLocalVariable( OpCodeNumber code, LocalVariableSymbol localVariableSymbol )
			{
				LocalVariableSymbol newLocalVariableSymbol;
				// Symbols this translator did not create fall back to ordinal-based mapping, which
				// emits a bare local reference without the symbol.
				if ( this.translator.localVariableSymbolMap.TryGetValue( localVariableSymbol, out newLocalVariableSymbol ) )
				{
					instructionWriter.EmitInstructionLocalVariable( code, newLocalVariableSymbol );
				}
				else
				{
					this.EmitInstructionLocalVariable( code, localVariableSymbol.LocalVariable.Ordinal );
				}

			}
			public override void EmitInstructionSignature( OpCodeNumber code, StandaloneSignatureDeclaration signature )
			{
				instructionWriter.EmitInstructionSignature( code, signature );
			}

			public override void EmitSymbolSequencePoint( PostSharp.Reflection.SymbolSequencePoint sequencePoint )
			{
				instructionWriter.EmitSymbolSequencePoint( sequencePoint );
			}

			public override void EmitBranchingInstruction( OpCodeNumber code, InstructionSequence sequence )
			{

				// A branch to a sequence not yet reached creates its target copy now; the block
				// walk later inserts that same copy.
				InstructionSequence newSequence = this.translator.GetTranslatedInstructionSequence( sequence );
				instructionWriter.EmitBranchingInstruction( code, newSequence );
			}

			public void Dispose()
			{
				this.instructionWriter.Dispose();
			}

			/// <summary>
			/// Must be called before replaying a sequence's instructions, and
			/// DetachInstructionSequence after, as TranslateInstructionSequence does.
			/// </summary>
			public void AttachInstructionSequence( InstructionSequence sequence )
			{
				this.instructionWriter.AttachInstructionSequence( sequence );
			}

			public void DetachInstructionSequence()
			{
				this.instructionWriter.DetachInstructionSequence();
			}

		}

	}
}
