/*
 * Two tests read this assembly back into a Domain and inspect what the C# compiler generated for
 * the private helpers Caller and Branching. The first finds the methods holding Caller's lambda
 * and local function by their generated names, and checks through the method-usage index that
 * Caller is their only user, that nothing uses Caller, and which kind of instruction each use is.
 * The second has WeavingHelper rewrite Branching's body. It then walks every instruction sequence
 * through Sequences to check that no return is left and that every branch points at one chosen
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Tasks;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // The method-usage index, read from this assembly's method bodies, gives the method that holds a lambda and a
    // local function (what the message formatter and the compiler adapter ask it for).
    public class UsageIndexTests
    {
        public UsageIndexTests()
        {
            // The declarations need the licence manager that the host starts first.
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
        }

        /// <summary>
        /// Exists only to be read back: its lambda and static local function give
        /// compiler-generated methods whose one user is Caller.
        /// </summary>
        private static int Caller()
        {
            Func<int> lambda = () => 42;
            return lambda() + Local();

            static int Local() => 1;
        }

        [Fact]
        public void LambdaAndLocalFunctionAreUsedByTheirContainingMethod()
        {
            using Domain domain = new Domain();
            ModuleDeclaration module = domain.LoadAssembly( typeof(UsageIndexTests).Assembly.Location ).ManifestModule;
            TypeDefDeclaration type = (TypeDefDeclaration) module.FindType( typeof(UsageIndexTests) );
            MethodDefDeclaration caller = type.Methods.GetOneByName( nameof(Caller) );
            // The lambda captures nothing, so its method lives in a nested closure type, while the
            // static local function is a method of this type itself; Single fails the test if a
            // name matches no method or several.
            MethodDefDeclaration lambda = type.Types.Cast<TypeDefDeclaration>().SelectMany( t => t.Methods.Cast<MethodDefDeclaration>() ).Single( m => m.Name.StartsWith( "<Caller>b__" ) );
            MethodDefDeclaration local = type.Methods.Cast<MethodDefDeclaration>().Single( m => m.Name.StartsWith( "<Caller>g__Local" ) );

            IIndexMethodUsageService index = new IndexMethodUsageServiceImpl();

            Assert.Equal( new[] { caller }, index.GetUsedBy( lambda ) );
            Assert.Equal( new[] { caller }, index.GetUsedBy( local ) );
            // Caller is referenced here only through nameof, which emits no use, so no method of
            // the assembly uses it.
            Assert.Empty( index.GetUsedBy( caller ) );

            MethodUsageInfo localUse = index.GetUsesWithInfo( caller ).Single( u => u.UsedDeclaration == local );
            Assert.Equal( IndexUsagesInstructions.Call, localUse.Instructions );
            // The local function is invoked by a call instruction, while the lambda's method is
            // only loaded to build the delegate, so that use is classed as Other.
            Assert.Equal( IndexUsagesInstructions.Other, index.GetUsesWithInfo( caller ).Single( u => u.UsedDeclaration == lambda ).Instructions );
        }

        /// <summary>
        /// Has two returns, so the rewrite has more than one ret to replace.
        /// </summary>
        private static int Branching( int x )
        {
            if ( x > 0 )
                return x * 2;

            return -x;
        }

        // The rewrite that the state-machine info makes of a cloning method: returns become branches to a target and
        // branch targets are mapped.
        [Fact]
        public void WeavingHelperTurnsReturnsIntoBranchesAndMapsTargets()
        {
            using Domain domain = new Domain();
            ModuleDeclaration module = domain.LoadAssembly( typeof(UsageIndexTests).Assembly.Location ).ManifestModule;
            TypeDefDeclaration type = (TypeDefDeclaration) module.FindType( typeof(UsageIndexTests) );
            MethodBodyDeclaration body = type.Methods.GetOneByName( nameof(Branching) ).MethodBody;
            // The first sequence in the order Sequences yields them serves as the single target;
            // the mapping delegate below also sends every branch target to it, which is what the
            // Assert.Same check relies on.
            InstructionSequence target = Sequences( body.RootInstructionBlock ).First();

            using ( InstructionReader reader = body.CreateInstructionReader() )
            using ( InstructionWriter writer = InstructionWriter.GetInstance() )
            {
                new WeavingHelper( module ).RewriteBranchingInstructions( reader, writer, body.RootInstructionBlock, target, null, false, s => target );
            }

            List<Instruction> instructions = new List<Instruction>();
            using ( InstructionReader reader = body.CreateInstructionReader() )
            {
                foreach ( InstructionSequence sequence in Sequences( body.RootInstructionBlock ) )
                {
                    reader.EnterInstructionSequence( sequence );
                    while ( reader.ReadInstruction() )
                        instructions.Add( reader.CurrentInstruction );
                    reader.LeaveInstructionSequence();
                }
            }

            Assert.DoesNotContain( instructions, i => i.OpCodeNumber == OpCodeNumber.Ret );
            List<Instruction> branches = instructions.Where( i => i.OperandType is OperandType.InlineBrTarget or OperandType.ShortInlineBrTarget ).ToList();
            Assert.NotEmpty( branches );
            Assert.All( branches, i => Assert.Same( target, i.BranchTargetOperand ) );
        }

        /// <summary>
        /// Yields the block's own sequences in sibling order, then recurses into each child block,
        /// so every sequence of the tree comes out once, a parent's before its children's.
        /// </summary>
        private static IEnumerable<InstructionSequence> Sequences( InstructionBlock block )
        {
            for ( InstructionSequence sequence = block.FirstInstructionSequence; sequence != null; sequence = sequence.NextSiblingSequence )
                yield return sequence;

            for ( InstructionBlock child = block.FirstChildBlock; child != null; child = child.NextSiblingBlock )
            {
                foreach ( InstructionSequence sequence in Sequences( child ) )
                    yield return sequence;
            }
        }
    }
}
