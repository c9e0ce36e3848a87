using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// The <see cref="FirstPassInstructionWriter"/> class is an instruction writer used during
    /// the first pass over instructions in order to identify referenced local variables.
    /// </summary>
    internal class FirstPassInstructionWriter
    {
        /// <summary>
        /// Instruction reader used to iterate over instructions in the given method body.
        /// </summary>
        private InstructionReader reader;

 

        /// <summary>
        /// Length is <see cref="MethodBodyDeclaration.LocalVariableMaxOrdinal"/>
        /// and such that each non-zero element correspond to a local variable
        /// with a missing symbol.
        /// </summary>
        protected readonly bool[] LocalVariableHasMissingSymbol;

        /// <summary>
        /// Length is <see cref="MethodBodyDeclaration.LocalVariableMaxOrdinal"/>
        /// and such that each non-zero element correspond to a referenced local variable.
        /// </summary>
        protected readonly bool[] LocalVariableHasReference;

        /// <summary>
        /// Method body.
        /// </summary>
        private MethodBodyDeclaration methodBody;

        /// <summary>
        /// Sets the flags of the local variables that each instruction read uses.
        /// </summary>
        private readonly LocalVariableReferenceVisitor localVariableReferenceVisitor;

        /// <summary>
        /// Initializes a new <see cref="FirstPassInstructionWriter"/> instance for a given
        /// method body.
        /// </summary>
        /// <param name="body">Method body on which the instructions are written.</param>
        internal FirstPassInstructionWriter(MethodBodyDeclaration body)
        {
            this.methodBody = body;
            this.localVariableReferenceVisitor = new LocalVariableReferenceVisitor( body );
            this.LocalVariableHasMissingSymbol = this.localVariableReferenceVisitor.LocalVariableHasMissingSymbol;
            this.LocalVariableHasReference = this.localVariableReferenceVisitor.LocalVariableHasReference;
        }

       

        /// <summary>
        /// Gets or sets a value indicating whether NOP instructions should be
        /// ignored. Default value is <c>false</c>.
        /// </summary>
        /// <value>
        ///   <c>true</c> if NOP instructions should be ignored; <c>false</c> otherwise.
        /// </value>
        public bool IgnoreNop {get;set;}


        /// <summary>
        /// Walks the whole body once with a fresh reader and returns the flag arrays themselves,
        /// not copies.
        /// </summary>
        public void Prepare( out bool[] localVariableHasMissingSymbol, out bool[] localVariableHasReference )
        {
            CoreTrace.InstructionWriter?.WriteLine(
                "First pass for method {0}.", methodBody.Method);

            reader = methodBody.CreateInstructionReader();
            this.ProcessBlock( methodBody.RootInstructionBlock);
            // The reader is dropped so that it does not outlive the walk.
            reader = null;

            localVariableHasReference = this.LocalVariableHasReference;
            localVariableHasMissingSymbol = this.LocalVariableHasMissingSymbol;
        }

        private void ProcessBlock( InstructionBlock block )
        {
            reader.EnterInstructionBlock(block);

            
            if (block.HasLocalVariableSymbols)
            {
                foreach (LocalVariableSymbol variable in block.LocalVariableSymbols)
                {
                    // A local declared by a symbol counts as referenced even if no instruction
                    // uses it, so it is never removed.
                    this.LocalVariableHasReference[variable.LocalVariable.Ordinal] = true;
                }
            }

            // process instructions
            InstructionSequence sequence;
            // A block either has child blocks or holds instruction sequences directly. Sequences
            // are read only for leaf blocks.
            if (block.HasChildrenBlocks)
            {
                for ( InstructionBlock subBlock = block.FirstChildBlock; subBlock != null; subBlock = subBlock.NextSiblingBlock )
                {
                    // Handler blocks are skipped here because they are visited through the
                    // parent's handler list after the parent is left.
                    if (!subBlock.IsExceptionHandler)
                        ProcessBlock(subBlock);
                }
            }
            else if (block.HasInstructionSequences)
            {
                for (sequence = block.FirstInstructionSequence;
                    sequence != null; sequence = sequence.NextSiblingSequence)
                {
                    reader.EnterInstructionSequence(sequence);

                    CoreTrace.InstructionWriter?.WriteLine("First pass: entering sequence {0}.", sequence.Token);

                    // Read instructions
                    int instructionCount = 0;
                    while (reader.ReadInstruction())
                    {
                        instructionCount++;
                        this.localVariableReferenceVisitor.VisitInstruction( reader );
                    }

                    reader.LeaveInstructionSequence();
                }
            }

            // The block is left before its handlers are processed, so the reader does not see
            // handlers nested inside the block they protect.
            reader.LeaveInstructionBlock();

            if (block.HasExceptionHandlers)
            {
                // visit exceptions handlers
                for (ExceptionHandler exceptionHandler = block.FirstExceptionHandler;
                    exceptionHandler != null; exceptionHandler = exceptionHandler.NextSiblingExceptionHandler)
                {
                    if (exceptionHandler.FilterBlock != null)
                    {
                        // The filter block is visited before its handler block.
                        ProcessBlock(exceptionHandler.FilterBlock);
                    }
                    ProcessBlock(exceptionHandler.HandlerBlock);
                }
            }
        }


    }
}
