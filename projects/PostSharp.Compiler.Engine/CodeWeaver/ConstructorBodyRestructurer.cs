using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.CodeWeaver
{
    /// <summary>
    /// Restructures the body of an instance constructor (declared in no part; 100 declares its result,
    /// <see cref="IConstructorBodyRestructureResult"/>): the code up to the call of the base constructor or of another
    /// constructor of the type stays in the constructor, in <see cref="InitializationBlock"/>; the rest is the principal
    /// block, which the entry block precedes.
    /// </summary>
    internal sealed class ConstructorBodyRestructurer : BaseMethodBodyRestructurer,
                                                        IMethodBodyRestructurer<IConstructorBodyRestructureResult>,
                                                        IConstructorBodyRestructureResult
    {
        private List<InstructionSequence> initializationSequences;

        public ConstructorBodyRestructurer( MethodDefDeclaration method, MethodBodyRestructureOptions options )
            : base( method, options )
        {
        }

        public InstructionBlock InitializationBlock { get; private set; }

        public InstructionBlock AfterInitializationBlock { get; private set; }

        public ConstructorType ConstructorType { get; private set; }

        public IConstructorBodyRestructureResult Restructure( InstructionWriter writer )
        {
            this.RestructureImpl( writer );

            // The initialization could not be separated: it lies in a protected block or a handler.
            if ( this.initializationSequences == null && this.ConstructorType != ConstructorType.CallNothing )
                this.Success = false;

            return this;
        }

        /// <summary>
        /// Finds the call that chains the constructor and cuts its sequence after it; the sequences up to it make the
        /// initialization, when none of them is in a protected block or a handler.
        /// </summary>
        protected override void AnalyzeOriginalBody( MethodBodyDeclaration methodBody )
        {
            TypeDefDeclaration type = this.method.DeclaringType;
            TypeDefDeclaration baseType = type.BaseTypeDef;

            List<InstructionSequence> sequences = new List<InstructionSequence>();
            CollectSequences( methodBody.RootInstructionBlock, sequences );

            this.ConstructorType = ConstructorType.CallNothing;

            using ( InstructionReader reader = methodBody.CreateInstructionReader() )
            {
                for ( int i = 0; i < sequences.Count; i++ )
                {
                    InstructionSequence sequence = sequences[i];
                    reader.JumpToInstructionBlock( sequence.ParentInstructionBlock );
                    reader.EnterInstructionSequence( sequence );

                    while ( reader.ReadInstruction() )
                    {
                        Instruction instruction = reader.CurrentInstruction;
                        if ( instruction.OpCodeNumber != OpCodeNumber.Call || instruction.MethodOperand.Name != ".ctor" )
                            continue;

                        TypeDefDeclaration calleeType = instruction.MethodOperand.DeclaringType.GetTypeDefinition( BindingOptions.DontThrowException );
                        if ( calleeType == type )
                            this.ConstructorType = ConstructorType.CallThis;
                        else if ( calleeType != null && calleeType == baseType )
                            this.ConstructorType = ConstructorType.CallBase;
                        else
                            continue;

                        List<InstructionSequence> initialization = sequences.GetRange( 0, i + 1 );
                        foreach ( InstructionSequence s in initialization )
                        {
                            for ( InstructionBlock block = s.ParentInstructionBlock; block != null; block = block.ParentBlock )
                            {
                                if ( block.IsProtected || block.IsExceptionHandler )
                                    return;
                            }
                        }

                        sequence.SplitAfterReaderPosition( reader );
                        this.initializationSequences = initialization;
                        return;
                    }

                    reader.LeaveInstructionSequence();
                }
            }
        }

        protected override void CreatePrincipalBlock( InstructionWriter writer, InstructionBlock oldRootBlock )
        {
            if ( this.initializationSequences != null )
            {
                this.InitializationBlock = this.method.MethodBody.CreateInstructionBlock();
                this.InitializationBlock.Comment = "Initialization Block";
                this.method.MethodBody.RootInstructionBlock.AddChildBlock( this.InitializationBlock, NodePosition.After, null );

                foreach ( InstructionSequence sequence in this.initializationSequences )
                    this.InitializationBlock.AddInstructionSequence( sequence );
            }

            base.CreatePrincipalBlock( writer, oldRootBlock );
            this.AfterInitializationBlock = this.PrincipalBlock;
        }

        /// <summary>The entry block follows the initialization.</summary>
        protected override void CreateEntryBlock( InstructionWriter writer )
        {
            if ( this.InitializationBlock == null )
            {
                base.CreateEntryBlock( writer );
                return;
            }

            this.EntryBlock = this.method.MethodBody.CreateInstructionBlock();
            this.EntryBlock.Comment = "Entry Block";
            this.method.MethodBody.RootInstructionBlock.AddChildBlock( this.EntryBlock, NodePosition.After, this.InitializationBlock );
        }

        private static void CollectSequences( InstructionBlock block, List<InstructionSequence> sequences )
        {
            for ( InstructionSequence sequence = block.FirstInstructionSequence; sequence != null; sequence = sequence.NextSiblingSequence )
                sequences.Add( sequence );

            for ( InstructionBlock child = block.FirstChildBlock; child != null; child = child.NextSiblingBlock )
                CollectSequences( child, sequences );
        }
    }

    /// <summary>
    /// Creates the restructurers of method bodies (declared in no part; named by the obsolete
    /// <see cref="MethodBodyRestructurerOptions"/> and called by 100's pipelines and debugger tasks).
    /// </summary>
    public static class MethodBodyRestructureExtensions
    {
        /// <summary>The restructurer of a method body: the constructor restructurer for an instance constructor.</summary>
        public static IMethodBodyRestructurer<IMethodBodyRestructureResult> CreateMethodBodyRestructurer( this MethodDefDeclaration method,
                                                                                                        MethodBodyRestructureOptions options )
            => method.Name == ".ctor"
                   ? new ConstructorBodyRestructurer( method, options )
                   : new RegularMethodBodyRestructurer( method, options );
    }
}
