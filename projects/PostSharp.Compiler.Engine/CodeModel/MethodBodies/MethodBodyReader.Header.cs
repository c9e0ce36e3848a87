/*
 * Decodes a method body stored in ECMA-335 format and builds its block tree. The static entry
 * point fills the reader's byte array, body offset and resolver, then `ReadMethodBody` walks the
 * body in a fixed order. It reads the tiny or fat header, then copies the IL and creates the
 * locals. It then parses the exception sections into `Clause` values and turns them into try,
 * handler and filter blocks, outermost first. Debug symbols come after that, because they find
 * handler blocks and carve scope blocks inside the existing tree. Instruction sequences are built
 * last.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// The part of the method-body reader that decodes the body header, the exception-handling sections and the
    /// local variables, and builds the blocks of the body.
    /// </summary>
    internal partial class MethodBodyReader
    {
        /// <summary>
        /// Header and section flag bits from the ECMA-335 method-body format; the low two bits of
        /// the first byte tell a tiny header from a fat one.
        /// </summary>
        private const byte tinyFormat = 0x2;
        private const byte fatFormat = 0x3;
        private const ushort initLocalsFlag = 0x10;
        private const ushort moreSectionsFlag = 0x8;
        private const byte sectionExceptionHandlingTable = 0x1;
        private const byte sectionFatFormat = 0x40;
        private const byte sectionMoreSections = 0x80;

        /// <summary>
        /// The module's bytes, the start of this body within them, and the resolver; set only
        /// through the object initializer in the static `ReadMethodBody`.
        /// </summary>
        private byte[] data;
        private int bodyOffset;
        private IMethodBodyTokenResolver tokenResolver;

        /// <summary>
        /// Reads the body of a method into blocks, sequences, exception handlers and locals, and sets it as
        /// <c>methodDef.MethodBody</c>. This is the entry point of the module reader: <paramref name="data"/> holds the
        /// body at <paramref name="offset"/> (the file position of the method's RVA), header included;
        /// <paramref name="resolver"/> gives the declarations behind the tokens of the IL and of the local signature.
        /// </summary>
        public static MethodBodyDeclaration ReadMethodBody( MethodDefDeclaration methodDef, byte[] data, int offset, IMethodBodyTokenResolver resolver )
        {
            MethodBodyReader reader = new MethodBodyReader( methodDef ) { data = data, bodyOffset = offset, tokenResolver = resolver };
            reader.ReadMethodBody();
            return reader.methodBody;
        }

        /// <summary>
        /// Its steps depend on each other: the root block must exist before clauses are turned into
        /// blocks, and the blocks from clauses must exist before debug scopes are placed and
        /// sequences are built.
        /// </summary>
        private void ReadMethodBody()
        {
            if ( this.data == null )
                throw new InvalidOperationException( "The method body reader was given no IL to read." );

            this.methodBody.TokenResolver = this.tokenResolver;

            byte[] bytes = this.data;
            int position = this.bodyOffset;
            int codeSize;
            bool moreSections = false;
            MetadataToken localVariableSignature = MetadataToken.Null;

            switch ( bytes[position] & 0x3 )
            {
                case tinyFormat:
                    // A tiny header keeps the code size in the upper six bits, e.g. 0x1A gives
                    // format 0x2 and 0x1A >> 2 = 6 bytes of IL; it has no local signature and no
                    // extra sections, so `moreSections` stays false.
                    codeSize = bytes[position] >> 2;
                    // The tiny format stores no max-stack value; 8 is the value the format
                    // implies.
                    this.methodBody.MaxStack = 8;
                    this.methodBody.InitLocalVariables = false;
                    position += 1;
                    break;

                case fatFormat:
                    ushort flagsAndSize = BitConverter.ToUInt16( bytes, position );
                    // The top four bits of the first 16-bit word count header dwords, e.g. 0x3013
                    // gives 3 * 4 = 12 bytes; its 0x10 bit is set (init locals) and its 0x8 bit is
                    // not (no sections).
                    int headerSize = ( flagsAndSize >> 12 ) * 4;
                    this.methodBody.InitLocalVariables = ( flagsAndSize & initLocalsFlag ) != 0;
                    moreSections = ( flagsAndSize & moreSectionsFlag ) != 0;
                    this.methodBody.MaxStack = BitConverter.ToUInt16( bytes, position + 2 );
                    codeSize = BitConverter.ToInt32( bytes, position + 4 );
                    localVariableSignature = new MetadataToken( BitConverter.ToUInt32( bytes, position + 8 ) );
                    position += headerSize;
                    break;

                default:
                    throw new BadImageFormatException( "Invalid method body header." );
            }

            // The IL is copied out, so `OriginalInstructions` does not share the module buffer.
            byte[] code = new byte[codeSize];
            Buffer.BlockCopy( bytes, position, code, 0, codeSize );
            this.methodBody.OriginalInstructions = code;
            position += codeSize;

            // Local variables.
            if ( !localVariableSignature.IsNull )
            {
                foreach ( ITypeSignature type in this.tokenResolver.ResolveLocalVariableTypes( localVariableSignature, this.methodDef ) )
                    this.methodBody.CreateLocalVariable( type );
            }

            InstructionBlock rootBlock = this.methodBody.CreateInstructionBlock( 0, codeSize );
            this.methodBody.RootInstructionBlock = rootBlock;

            // Exception-handling sections.
            List<Clause> clauses = new List<Clause>();
            // Each section is either small (1-byte size) or fat (3-byte little-endian size in the
            // next bytes); its size covers its 4-byte section header.
            while ( moreSections )
            {
                // Sections start on a 4-byte boundary of the body (whose fat header is itself aligned).
                position = this.bodyOffset + ( ( position - this.bodyOffset + 3 ) & ~3 );
                byte kind = bytes[position];
                bool fat = ( kind & sectionFatFormat ) != 0;
                int sectionSize = fat ? bytes[position + 1] | ( bytes[position + 2] << 8 ) | ( bytes[position + 3] << 16 ) : bytes[position + 1];

                // Sections of other kinds are skipped by their size without being read.
                if ( ( kind & sectionExceptionHandlingTable ) != 0 )
                {
                    int clauseSize = fat ? 24 : 12;
                    // E.g. a small section of size 16 holds (16 - 4) / 12 = 1 clause, and a fat
                    // one of size 52 holds (52 - 4) / 24 = 2.
                    int count = ( sectionSize - 4 ) / clauseSize;
                    for ( int i = 0; i < count; i++ )
                    {
                        int p = position + 4 + i * clauseSize;
                        // A small clause packs 2-byte flags, 2-byte try offset, 1-byte try length,
                        // 2-byte handler offset, 1-byte handler length and a 4-byte token or
                        // filter offset, which makes 12 bytes; a fat clause uses six 4-byte
                        // fields.
                        clauses.Add( fat
                            ? new Clause( BitConverter.ToInt32( bytes, p ), BitConverter.ToInt32( bytes, p + 4 ), BitConverter.ToInt32( bytes, p + 8 ),
                                          BitConverter.ToInt32( bytes, p + 12 ), BitConverter.ToInt32( bytes, p + 16 ), BitConverter.ToUInt32( bytes, p + 20 ) )
                            : new Clause( BitConverter.ToUInt16( bytes, p ), BitConverter.ToUInt16( bytes, p + 2 ), bytes[p + 4],
                                          BitConverter.ToUInt16( bytes, p + 5 ), bytes[p + 7], BitConverter.ToUInt32( bytes, p + 8 ) ) );
                    }
                }

                // The more-sections bit of each section, not of the header, decides whether
                // another section follows.
                moreSections = ( kind & sectionMoreSections ) != 0;
                position += sectionSize;
            }

            // The clauses come innermost first; blocks are made outermost first, so that each inner range is
            // carved out of the block of its outer range.
            for ( int i = clauses.Count - 1; i >= 0; i-- )
            {
                Clause clause = clauses[i];
                InstructionBlock tryBlock = GetBlock( rootBlock, clause.TryOffset, clause.TryOffset + clause.TryLength );
                InstructionBlock handlerBlock = GetBlock( rootBlock, clause.HandlerOffset, clause.HandlerOffset + clause.HandlerLength );

                switch ( clause.Options )
                {
                    case ExceptionHandlingClauseOptions.Clause:
                        ITypeSignature catchType = (ITypeSignature) this.tokenResolver.ResolveToken( new MetadataToken( clause.ClassTokenOrFilterOffset ), this.methodDef );
                        // Each handler is inserted before the current first one, and clauses are
                        // visited backwards, so the handlers keep file order: for clauses A then B
                        // on one try, B is added first and A is then put in front of it.
                        tryBlock.AddExceptionHandlerCatch( catchType, handlerBlock, NodePosition.Before, tryBlock.FirstExceptionHandler );
                        break;

                    case ExceptionHandlingClauseOptions.Filter:
                        // The filter code runs from the filter offset up to the handler start,
                        // which is where the format places the handler right after its filter.
                        InstructionBlock filterBlock = GetBlock( rootBlock, (int) clause.ClassTokenOrFilterOffset, clause.HandlerOffset );
                        tryBlock.AddExceptionHandlerFilter( handlerBlock, filterBlock, NodePosition.Before, tryBlock.FirstExceptionHandler );
                        break;

                    case ExceptionHandlingClauseOptions.Finally:
                        tryBlock.AddExceptionHandlerFinally( handlerBlock, NodePosition.Before, tryBlock.FirstExceptionHandler );
                        break;

                    case ExceptionHandlingClauseOptions.Fault:
                        tryBlock.AddExceptionHandlerFault( handlerBlock, NodePosition.Before, tryBlock.FirstExceptionHandler );
                        break;

                    default:
                        // Only the four single values are accepted; a combined or unknown flag
                        // value stops the read.
                        throw new BadImageFormatException( string.Format( "Invalid exception clause kind {0}.", clause.Options ) );
                }
            }

            // With no symbols for the method this is null, and the body keeps only the IL, locals
            // and exception blocks.
            IDebugMethod debugMethod = this.tokenResolver.GetDebugMethod( this.methodDef );
            if ( debugMethod != null )
                this.ReadDebugInformation( debugMethod );

            this.BuildInstructionSequences();
        }

        /// <summary>
        /// Takes the symbols of the method: sequence points and await points (carried by the instructions), lexical
        /// scopes with their local names and constants, and the scopes of hoisted locals (blocks made before the
        /// sequences are).
        /// </summary>
        private unsafe void ReadDebugInformation( IDebugMethod debugMethod )
        {
            IReadOnlyList<int> yieldOffsets = null, resumeOffsets = null;
            int catchHandlerOffset = -1;
            // A false result also resets the offset to -1, so the async catch-handler step at the
            // end is skipped.
            if ( !debugMethod.TryGetAsyncMethodSteppingInfo( out catchHandlerOffset, out yieldOffsets, out resumeOffsets ) )
                catchHandlerOffset = -1;

            this.methodBody.SetOriginalSymbols( debugMethod.SequencePoints, yieldOffsets, resumeOffsets );
            this.methodBody.StateMachineMoveNextMethod = debugMethod.StateMachineMoveNextMethod;
            this.methodBody.StateMachineKickoffMethod = debugMethod.StateMachineKickoffMethod;
            this.methodBody.CustomDebuggingInformation = debugMethod.CustomDebuggingInformation;

            byte[] code = this.methodBody.OriginalInstructions;
            if ( code.Length == 0 )
                return;

            // The start offset of every instruction is collected by decoding the whole IL, so
            // scope bounds can be checked against real instruction starts.
            List<int> instructionBoundaries = new List<int>();
            for ( int offset = 0; offset < code.Length; )
            {
                instructionBoundaries.Add( offset );
                Instruction.Decode( this.methodBody, ref offset );
            }

            InstructionBlock rootBlock = this.methodBody.RootInstructionBlock;

            // The IL is pinned for the whole block because the scope and hoisted-block helpers
            // take a raw pointer to it.
            fixed ( byte* ilBytes = code )
            {
                if ( debugMethod.RootScope != null )
                    this.ProcessLexicalScope( debugMethod.RootScope, rootBlock, ilBytes, instructionBoundaries );

                IReadOnlyList<IDebugStateMachineHoistedLocalScope> hoistedScopes = debugMethod.StateMachineHoistedLocalScopes;
                if ( hoistedScopes != null )
                {
                    // The index in the list is the state-machine field number, so a missing or
                    // empty scope is still recorded with `AddNullStateMachineField` to keep later
                    // numbers aligned.
                    for ( int field = 0; field < hoistedScopes.Count; field++ )
                    {
                        IDebugStateMachineHoistedLocalScope scope = hoistedScopes[field];
                        if ( scope == null || scope.EndOffset <= scope.StartOffset )
                        {
                            this.methodBody.AddNullStateMachineField( field );
                            continue;
                        }

                        InstructionBlock block = this.CreateInstructionBlock( rootBlock, ilBytes, instructionBoundaries, scope.StartOffset,
                                                                              scope.EndOffset, out GetBlockErrorCode errorCode );
                        if ( block != null )
                            block.AddStateMachineField( field );
                        else
                            this.errorObserver.OnRecoverableError( "Cannot create the hoisted local scope 0x{0:x}-0x{1:x}: {2}.",
                                                                   scope.StartOffset, scope.EndOffset, errorCode );
                    }
                }
            }

            if ( catchHandlerOffset >= 0 )
            {
                InstructionBlock handlerBlock = FindHandlerBlockAt( rootBlock, catchHandlerOffset );
                if ( handlerBlock != null )
                    handlerBlock.IsAsyncCatchHandler = true;
            }
        }

        /// <summary>
        /// Searches depth-first, parent before children, for the handler block (not the try or
        /// filter block) of a clause that starts exactly at `offset`; returns null if none matches.
        /// </summary>
        private static InstructionBlock FindHandlerBlockAt( InstructionBlock block, int offset )
        {
            if ( block.IsExceptionHandler && block.StartOffset == offset && block == block.ParentExceptionHandler.HandlerBlock )
                return block;

            for ( InstructionBlock child = block.FirstChildBlock; child != null; child = child.NextSiblingBlock )
            {
                InstructionBlock found = FindHandlerBlockAt( child, offset );
                if ( found != null )
                    return found;
            }

            return null;
        }

        /// <summary>
        /// One decoded clause, small and fat alike widened to ints; `ClassTokenOrFilterOffset` is a
        /// catch-type token for `Clause` and a filter start offset for `Filter`.
        /// </summary>
        private readonly struct Clause
        {
            public Clause( int flags, int tryOffset, int tryLength, int handlerOffset, int handlerLength, uint classTokenOrFilterOffset )
            {
                this.Options = (ExceptionHandlingClauseOptions) flags;
                this.TryOffset = tryOffset;
                this.TryLength = tryLength;
                this.HandlerOffset = handlerOffset;
                this.HandlerLength = handlerLength;
                this.ClassTokenOrFilterOffset = classTokenOrFilterOffset;
            }

            public ExceptionHandlingClauseOptions Options { get; }

            public int TryOffset { get; }

            public int TryLength { get; }

            public int HandlerOffset { get; }

            public int HandlerLength { get; }

            public uint ClassTokenOrFilterOffset { get; }
        }
    }
}
