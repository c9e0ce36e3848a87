/*
 * Checks the engine's method-body model against the compiler's own bytes. The main test reads a
 * sample method's IL and exception regions directly with System.Reflection.Metadata. It then loads
 * the same assembly into a Domain, checks how try blocks and their handler blocks are laid out,
 * and rewrites every sequence through an InstructionReader and InstructionWriter. Finally it
 * encodes the result with IlEncoder and compares bytes, regions and local count. Two further tests
 * use the same loading path to check the stack types of StackTypeStatusTracker and the local flags
 * of FirstPassInstructionWriter, the latter on a method assembled by ilasm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using OperandType = System.Reflection.Emit.OperandType;
using MetadataReader = System.Reflection.Metadata.MetadataReader;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using PostSharp.Reflection;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Licensing;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // A method body of this assembly, read by the module reader into blocks and sequences when first asked for, rewritten
    // through the instruction writer, and encoded again gives the same IL bytes, exception regions and locals.
    public class MethodBodyTests
    {
        public MethodBodyTests()
        {
            // The declarations need the licence manager that the host starts first.
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
        }

        /// <summary>
        /// Gives one try/finally, a loop with a backward branch and a switch over three cases, so
        /// the encoder's branch and switch offsets are both exercised.
        /// </summary>
        private static int Sample( int count )
        {
            int total = 0;
            try
            {
                for ( int i = 0; i < count; i++ )
                    total += i;
                if ( total > 100 )
                    total = 100;
            }
            finally
            {
                total++;
            }

            switch ( count )
            {
                case 1: return total + 10;
                case 2: return total + 20;
                case 3: return total * 3;
                default: return total;
            }
        }

        /// <summary>
        /// Gives three try blocks: the outer try, the try inside the loop, and the try nested in
        /// that try's finally; the continue inside the inner try must leave a protected region.
        /// </summary>
        private static int NestedSample( int count )
        {
            int total = 0;
            try
            {
                for ( int i = 0; i < count; i++ )
                {
                    try
                    {
                        if ( i % 3 == 0 )
                            continue;
                        total += i;
                    }
                    finally
                    {
                        try
                        {
                            total--;
                        }
                        finally
                        {
                            total *= 2;
                        }
                    }
                }
            }
            finally
            {
                total++;
            }

            return total;
        }

        /// <summary>
        /// Gives one try with two catch handlers, the second with a filter, so regions of both
        /// kinds are compared; the checked product overflows from count 2148 on, since 2148 *
        /// 1000000 exceeds Int32.MaxValue.
        /// </summary>
        private static int CatchSample( int count )
        {
            int result = 0;
            try
            {
                result = checked( count * 1000000 );
                result = Math.Max( result, count );
            }
            catch ( OverflowException )
            {
                result = -1;
            }
            catch ( InvalidOperationException ) when ( count > 3 )
            {
                result = -2;
            }

            return result;
        }

        /// <summary>
        /// With this as argument 0, d and e are arguments 4 and 5, so ldarg, starg and ldarga need
        /// explicit operands here, which goes through EmitInstructionParameter's shift by one.
        /// </summary>
        private int ArgumentSample( int a, int b, int c, int d, int e )
        {
            e += a;
            Increment( ref d );
            return e + d + b + c + this.GetHashCode();
        }

        private static void Increment( ref int value ) => value++;

        [Theory]
        [InlineData( nameof(ArgumentSample), 0 )]
        [InlineData( nameof(Sample), 1 )]
        [InlineData( nameof(NestedSample), 3 )]
        [InlineData( nameof(CatchSample), 1 )]
        public void BodyKeepsInstructionsBranchesHandlersAndLocals( string methodName, int tryBlockCount )
        {
            // The static and instance flags together find both kinds of sample.
            MethodInfo sample = typeof(MethodBodyTests).GetMethod( methodName, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance );
            using PEReader peReader = new PEReader( File.OpenRead( typeof(MethodBodyTests).Assembly.Location ) );
            System.Reflection.Metadata.MetadataReader metadata = peReader.GetMetadataReader();
            // The reflection token becomes a metadata handle, so the compiler's untouched body,
            // found by its RVA, serves as the reference.
            MethodDefinition definition = metadata.GetMethodDefinition( (MethodDefinitionHandle) MetadataTokens.Handle( sample.MetadataToken ) );
            MethodBodyBlock original = peReader.GetMethodBody( definition.RelativeVirtualAddress );

            using Domain domain = new Domain();
            ModuleDeclaration module = domain.LoadAssembly( typeof(MethodBodyTests).Assembly.Location ).ManifestModule;
            // The same token finds the engine's declaration, since both readers open the same
            // file.
            MethodDefDeclaration method = (MethodDefDeclaration) module.GetDeclaration( new MetadataToken( (uint) sample.MetadataToken ) );
            MethodBodyDeclaration body = method.MethodBody;
            Assert.Same( method, body.Method );

            // Each try block is followed by the blocks of its handlers (a filter before its handler), in the order of the handlers.
            InstructionBlock[] tryBlocks = FindBlocks( body.RootInstructionBlock ).Where( b => b.HasExceptionHandlers ).ToArray();
            Assert.Equal( tryBlockCount, tryBlocks.Length );
            foreach ( InstructionBlock tryBlock in tryBlocks )
            {
                InstructionBlock previous = tryBlock;
                for ( ExceptionHandler handler = tryBlock.FirstExceptionHandler; handler != null; handler = handler.NextSiblingExceptionHandler )
                {
                    // A handler's first block is its filter block when it has one; the chain then
                    // continues from the handler block, so the next handler must follow it
                    // directly.
                    Assert.Same( previous.NextSiblingBlock, handler.FilterBlock ?? handler.HandlerBlock );
                    previous = handler.HandlerBlock;
                }
            }

            // Rewrite every sequence through the instruction writer, as a transformation does.
            using ( InstructionReader reader = body.CreateInstructionReader() )
            using ( InstructionWriter writer = InstructionWriter.GetInstance() )
            {
                // FindBlocks goes depth-first, so nested blocks are rewritten too; the reader is
                // positioned on each block before its sequences are entered.
                foreach ( InstructionBlock block in FindBlocks( body.RootInstructionBlock ) )
                {
                    reader.JumpToInstructionBlock( block );
                    for ( InstructionSequence sequence = block.FirstInstructionSequence; sequence != null; sequence = sequence.NextSiblingSequence )
                    {
                        // Between attach and detach the writer takes the instructions read from
                        // the same sequence; if the rewrite changed any instruction, operand or
                        // branch target, the IL comparison below would fail.
                        reader.EnterInstructionSequence( sequence );
                        writer.AttachInstructionSequence( sequence );
                        while ( reader.ReadInstruction() )
                            reader.CurrentInstruction.Write( writer );
                        writer.DetachInstructionSequence();
                        reader.LeaveInstructionSequence();
                    }
                }
            }

            IlEncoder encoder = new IlEncoder( body );
            // Byte equality holds only if the rewrite kept the short forms and operand encodings
            // the compiler chose, because IlEncoder writes each instruction in the form it stands.
            Assert.Equal( original.GetILBytes(), encoder.Code );
            Assert.Equal( sample.GetMethodBody().LocalVariables.Count, body.LocalVariableCount );
            // Regions are compared as ordered sequences of kind, try range, handler range, filter
            // offset (0 unless a filter) and catch type token (0 when none), the same tuple shape
            // that IlEncoder.Regions builds.
            Assert.Equal(
                original.ExceptionRegions.Select( r => (r.Kind.ToString(), r.TryOffset, r.TryLength, r.HandlerOffset, r.HandlerLength,
                                                        r.Kind == ExceptionRegionKind.Filter ? r.FilterOffset : 0,
                                                        r.CatchType.IsNil ? 0 : MetadataTokens.GetToken( r.CatchType )) ),
                encoder.Regions );
        }

        /// <summary>
        /// Its body has a shl on an Int64, an ldelema for counts[0]++ and an ldelem.ref after a
        /// cast to string[], the three instructions the next test records.
        /// </summary>
        private static long StackSample( long value, int count, int[] counts, object items )
        {
            counts[0]++;
            return ( value << count ) + ( (string[]) items )[0].Length;
        }

        // The stack types that the tracker gives after a shift (the shifted value's), an ldelema (a pointer to the
        // element) and an ldelem.ref (the element, the array coming from a cast).
        [Fact]
        public void StackTypesAreThoseOfTheShiftedValueAndOfTheArrayElements()
        {
            using Domain domain = new Domain();
            ModuleDeclaration module = domain.LoadAssembly( typeof(MethodBodyTests).Assembly.Location ).ManifestModule;
            MethodInfo sample = typeof(MethodBodyTests).GetMethod( nameof(StackSample), BindingFlags.NonPublic | BindingFlags.Static );
            MethodBodyDeclaration body = ( (MethodDefDeclaration) module.GetDeclaration( new MetadataToken( (uint) sample.MetadataToken ) ) ).MethodBody;

            // The tracker comes first in the visitor array, so at each instruction the recorder
            // reads the stack after the tracker has applied that instruction.
            StackTypeStatusTracker tracker = new StackTypeStatusTracker( body );
            TopRecorder recorder = new TopRecorder( tracker );
            body.Visit( new IMethodBodyVisitor[] { tracker, recorder } );

            // Tops keeps the last top seen for each opcode; each of these opcodes occurs once in
            // StackSample, and the signatures are compared by their text.
            Assert.Equal( new[] { "System.Int64", "System.Int32&", "System.String" },
                          new[] { OpCodeNumber.Shl, OpCodeNumber.Ldelema, OpCodeNumber.Ldelem_Ref }.Select( o => recorder.Tops[o].ToString() ) );
        }

        // The first pass of the writer flags the locals that instructions load or store, and those of them that have no
        // symbol (ilasm writes none without /debug): here the second local, not the first, which nothing uses.
        [Fact]
        public void FirstPassFlagsTheLocalsThatInstructionsUseAndTheirMissingSymbols()
        {
            // A GUID-named directory keeps the generated source and DLL apart from other runs; the
            // finally deletes it with its contents.
            string directory = Path.Combine( Path.GetTempPath(), "engine-firstpass-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( directory );

            try
            {
                string source = Path.Combine( directory, "Locals.il" ), assembly = Path.Combine( directory, "Locals.dll" );
                // Local 0 is declared and never touched; local 1 is stored and then loaded.
                File.WriteAllText( source, ".assembly extern mscorlib {} .assembly Locals {} .class public C extends [mscorlib]System.Object" +
                                           " { .method public static int32 M() { .locals init ( int32 unused, int32 used ) ldc.i4.1 stloc.1 ldloc.1 ret } }" );
                // Assembling must succeed before the engine can load the DLL.
                Assert.Equal( 0, SyntaxTests.Run( "ilasm", "/dll /quiet /output:\"" + assembly + "\" \"" + source + "\"" ).ExitCode );

                using Domain domain = new Domain();
                MethodDefDeclaration method = ( (TypeDefDeclaration) domain.LoadAssembly( assembly ).ManifestModule.FindType( "C" ) ).Methods.GetOneByName( "M" );
                // Both arrays are indexed by local ordinal: only local 1 is referenced, and since
                // no local has a symbol, only the referenced one is flagged as missing.
                new FirstPassInstructionWriter( method.MethodBody ).Prepare( out bool[] missingSymbol, out bool[] referenced );
                Assert.Equal( new[] { false, true }, referenced );
                Assert.Equal( new[] { false, true }, missingSymbol );
            }
            finally
            {
                Directory.Delete( directory, true );
            }
        }

        // Keeps the top of the tracker's stack after each kind of instruction (visited after the tracker).
        private sealed class TopRecorder : IMethodBodyVisitor
        {
            private readonly StackTypeStatusTracker tracker;

            public TopRecorder( StackTypeStatusTracker tracker ) => this.tracker = tracker;

            public Dictionary<OpCodeNumber, ITypeSignature> Tops { get; } = new Dictionary<OpCodeNumber, ITypeSignature>();

            public void EnterInstructionBlock( InstructionBlock block ) { }
            public void LeaveInstructionBlock( InstructionBlock block ) { }
            public void EnterInstructionSequence( InstructionSequence sequence ) { }
            public void LeaveInstructionSequence( InstructionSequence sequence ) { }
            public void VisitInstruction( InstructionReader reader )
            {
                // The stack can be empty after an instruction, as after a store or ret, and then
                // there is no top to read.
                if ( this.tracker.Height > 0 )
                    this.Tops[reader.CurrentInstruction.OpCodeNumber] = this.tracker.GetAt( 0 );
            }
        }

        private static IEnumerable<InstructionBlock> FindBlocks( InstructionBlock block )
        {
            // Pre-order: a block is yielded before its children, and children in sibling order.
            yield return block;
            for ( InstructionBlock child = block.FirstChildBlock; child != null; child = child.NextSiblingBlock )
                foreach ( InstructionBlock descendant in FindBlocks( child ) )
                    yield return descendant;
        }

        // Encodes the blocks of a body to IL the way they stand (short forms stay short), in two passes for the branches.
        private sealed class IlEncoder : BaseInstructionWriter, IMethodBodyVisitor
        {
            /// <summary>
            /// IL bytes of the current pass; emptied before the second pass.
            /// </summary>
            private readonly MemoryStream stream = new MemoryStream();
            /// <summary>
            /// Start offset of each sequence, known from the first pass on; branch and switch
            /// operands are computed from it.
            /// </summary>
            private readonly Dictionary<InstructionSequence, int> sequenceOffsets = new Dictionary<InstructionSequence, int>();
            /// <summary>
            /// Start and end offsets of each block, from which the region ranges are derived.
            /// </summary>
            private readonly Dictionary<InstructionBlock, int> blockStarts = new Dictionary<InstructionBlock, int>();
            private readonly Dictionary<InstructionBlock, int> blockEnds = new Dictionary<InstructionBlock, int>();
            /// <summary>
            /// Handlers in the order their handler blocks end, which puts inner handlers before the
            /// outer ones enclosing them.
            /// </summary>
            private readonly List<ExceptionHandler> handlers = new List<ExceptionHandler>();

            /// <summary>
            /// The first pass leaves forward branch operands at 0 because their targets have no
            /// offset yet; since an operand's size depends only on the opcode, all offsets are the
            /// same in both passes, and the second pass writes the real deltas while refilling the
            /// dictionaries with equal values.
            /// </summary>
            public IlEncoder( MethodBodyDeclaration body ) : base( body )
            {
                body.Visit( new IMethodBodyVisitor[] { this } );
                this.stream.SetLength( 0 );
                this.handlers.Clear();
                body.Visit( new IMethodBodyVisitor[] { this } );
            }

            public byte[] Code => this.stream.ToArray();

            /// <summary>
            /// ExceptionHandlingClauseOptions names a catch Clause where ExceptionRegionKind names
            /// it Catch; Finally, Filter and Fault share their names, so only the catch needs
            /// mapping.
            /// </summary>
            public IEnumerable<(string, int, int, int, int, int, int)> Regions
                => this.handlers.Select( h => (h.Options == ExceptionHandlingClauseOptions.Clause ? "Catch" : h.Options.ToString(),
                                               this.blockStarts[h.TryBlock], this.blockEnds[h.TryBlock] - this.blockStarts[h.TryBlock],
                                               this.blockStarts[h.HandlerBlock], this.blockEnds[h.HandlerBlock] - this.blockStarts[h.HandlerBlock],
                                               h.FilterBlock != null ? this.blockStarts[h.FilterBlock] : 0, Token( h.CatchType )) );

            /// <summary>
            /// Null, for a handler without a catch type, gives 0 like the reference's nil handle;
            /// anything else must be a MetadataDeclaration to give its token.
            /// </summary>
            private static int Token( object declaration ) => declaration == null ? 0 : (int) ( (MetadataDeclaration) declaration ).MetadataToken.Value;

            public void EnterInstructionBlock( InstructionBlock block ) => this.blockStarts[block] = (int) this.stream.Length;

            public void LeaveInstructionBlock( InstructionBlock block )
            {
                this.blockEnds[block] = (int) this.stream.Length;
                // Only the handler block adds its handler, so a handler with a filter block is
                // still added once, when its handler block ends.
                if ( block.IsExceptionHandler && block.ParentExceptionHandler.HandlerBlock == block )
                    this.handlers.Add( block.ParentExceptionHandler );
            }

            /// <summary>
            /// A sequence's start offset is where branches into it land.
            /// </summary>
            public void EnterInstructionSequence( InstructionSequence sequence ) => this.sequenceOffsets[sequence] = (int) this.stream.Length;

            public void LeaveInstructionSequence( InstructionSequence sequence ) { }

            public void VisitInstruction( InstructionReader reader ) => reader.CurrentInstruction.Write( this );

            private void Op( OpCodeNumber code )
            {
                // Opcode values above 0xFF are two-byte opcodes: the 0xFE prefix, then the low
                // byte.
                if ( (ushort) code > 0xFF )
                    this.stream.WriteByte( 0xFE );
                this.stream.WriteByte( (byte) code );
            }

            private void Bytes( byte[] bytes ) => this.stream.Write( bytes, 0, bytes.Length );

            /// <summary>
            /// The sample methods use no prefixes, string literals or standalone signatures, so
            /// these forms are not encoded.
            /// </summary>
            public override void EmitPrefix( InstructionPrefixes prefix ) => throw new NotSupportedException();
            public override void EmitPrefixType( OpCodeNumber prefix, ITypeSignature type ) => throw new NotSupportedException();
            public override void EmitInstruction( OpCodeNumber code ) => this.Op( code );
            /// <summary>
            /// Tokens and constants are written little-endian, as BitConverter gives them on
            /// little-endian machines and as IL stores them.
            /// </summary>
            public override void EmitInstructionField( OpCodeNumber code, IField field ) { this.Op( code ); this.Bytes( BitConverter.GetBytes( Token( field ) ) ); }
            public override void EmitInstructionByte( OpCodeNumber code, byte operand ) { this.Op( code ); this.stream.WriteByte( operand ); }
            public override void EmitInstructionInt16( OpCodeNumber code, short operand ) { this.Op( code ); this.Bytes( BitConverter.GetBytes( operand ) ); }

            public override void EmitInstructionInt32( OpCodeNumber code, int operand )
            {
                this.Op( code );
                // Ldc_I4_S carries a one-byte signed operand though the value arrives as Int32:
                // 100 in Sample is written as 0x64, and -1 would be 0xFF.
                if ( code == OpCodeNumber.Ldc_I4_S )
                    this.stream.WriteByte( (byte) (sbyte) operand );
                else
                    this.Bytes( BitConverter.GetBytes( operand ) );
            }

            public override void EmitInstructionInt64( OpCodeNumber code, long operand ) { this.Op( code ); this.Bytes( BitConverter.GetBytes( operand ) ); }
            public override void EmitInstructionSingle( OpCodeNumber code, float operand ) { this.Op( code ); this.Bytes( BitConverter.GetBytes( operand ) ); }
            public override void EmitInstructionDouble( OpCodeNumber code, double operand ) { this.Op( code ); this.Bytes( BitConverter.GetBytes( operand ) ); }
            public override void EmitInstructionString( OpCodeNumber code, LiteralString operand ) => throw new NotSupportedException();
            public override void EmitInstructionMethod( OpCodeNumber code, IMethod method ) { this.Op( code ); this.Bytes( BitConverter.GetBytes( Token( method ) ) ); }
            public override void EmitInstructionType( OpCodeNumber code, ITypeSignature type ) { this.Op( code ); this.Bytes( BitConverter.GetBytes( Token( type ) ) ); }
            public override void EmitInstructionParameter( OpCodeNumber code, ParameterDeclaration parameter )
            {
                // Argument 0 of an instance method is this, so a parameter's ordinal moves up by
                // one: e in ArgumentSample, ordinal 4, is written as argument 5.
                int ordinal = parameter.Ordinal + ( this.MethodBody.Method.IsStatic ? 0 : 1 );
                // ShortInlineVar opcodes such as ldarg.s take a one-byte operand; the long forms
                // take two bytes.
                if ( OpCodeMap.GetOperandType( code ) == OperandType.ShortInlineVar )
                    this.EmitInstructionByte( code, (byte) ordinal );
                else
                    this.EmitInstructionInt16( code, (short) ordinal );
            }
            public override void EmitInstructionSignature( OpCodeNumber code, StandaloneSignatureDeclaration signature ) => throw new NotSupportedException();
            /// <summary>
            /// Sequence points are symbols, not IL, so they add no bytes.
            /// </summary>
            public override void EmitSymbolSequencePoint( SymbolSequencePoint sequencePoint ) { }

            public override void EmitInstructionLocalVariable( OpCodeNumber code, LocalVariableSymbol symbol )
            {
                // Local ordinals need no shift; the same choice between one and two bytes applies
                // as for arguments.
                int ordinal = symbol.LocalVariable.Ordinal;
                if ( OpCodeMap.GetOperandType( code ) == OperandType.ShortInlineVar )
                    this.EmitInstructionByte( code, (byte) ordinal );
                else
                    this.EmitInstructionInt16( code, (short) ordinal );
            }

            public override void EmitBranchingInstruction( OpCodeNumber code, InstructionSequence target )
            {
                this.Op( code );
                // A branch delta counts from the end of the instruction: a br.s at offset 10 ends
                // at 12, so a target at 5 gives -7, written 0xF9.
                bool near = OpCodeMap.GetOperandType( code ) == OperandType.ShortInlineBrTarget;
                int after = (int) this.stream.Length + ( near ? 1 : 4 );
                // A target not seen yet, a forward branch in the first pass, gets 0 with the same
                // operand size.
                int delta = this.sequenceOffsets.TryGetValue( target, out int offset ) ? offset - after : 0;
                if ( near )
                    this.stream.WriteByte( (byte) (sbyte) delta );
                else
                    this.Bytes( BitConverter.GetBytes( delta ) );
            }

            public override void EmitSwitchInstruction( InstructionSequence[] targets )
            {
                this.Op( OpCodeNumber.Switch );
                this.Bytes( BitConverter.GetBytes( targets.Length ) );
                // Switch deltas count from the end of the whole table: a switch at offset 40 with
                // three targets ends its count at 45, so the deltas count from 45 + 12 = 57.
                int after = (int) this.stream.Length + 4 * targets.Length;
                foreach ( InstructionSequence target in targets )
                    this.Bytes( BitConverter.GetBytes( this.sequenceOffsets.TryGetValue( target, out int offset ) ? offset - after : 0 ) );
            }
        }
    }
}
