using System;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.CodeWeaver
{
    /// <summary>
    /// Base member for the <see cref="MethodBodyRestructurer"/> algorithm.
    /// </summary>
    internal abstract class BaseMethodBodyRestructurer
        : IMethodBodyRestructureResult
    {
        /// <summary>
        /// Per-module assets.
        /// </summary>
        private Assets assets;

        /// <summary>
        /// Method to be restructured.
        /// </summary>
        protected readonly MethodDefDeclaration method;


        /// <summary>
        /// Options of the restructuring.
        /// </summary>
        protected readonly MethodBodyRestructureOptions options;


        /// <summary>
        /// Initializes a new <see cref="BaseMethodBodyRestructurer"/>.
        /// </summary>
        /// <param name="method"></param>
        /// <param name="options"></param>
        public BaseMethodBodyRestructurer(MethodDefDeclaration method, MethodBodyRestructureOptions options)
        {
            if ( !method.HasBody )
                throw new ArgumentException("The method has no body.");

            this.method = method;
            this.options = options;
        }

        /// <summary>
        /// Gets a value indicating whether the restructuring algorithm was sucessful.
        /// </summary>
        public bool Success { get; protected set; }

        /// <summary>
        /// Gets the <see cref="InstructionBlock"/> containing the original code.
        /// </summary>
        public InstructionBlock PrincipalBlock { get; protected set; }

        /// <summary>
        /// Gets an empty <see cref="InstructionBlock"/> representing the prologue.
        /// </summary>
        public InstructionBlock EntryBlock { get; protected set; }

        /// <summary>
        /// Gets an empty <see cref="InstructionBlock"/> where return instructions are redirected to.
        /// </summary>
        public InstructionBlock NextBlock { get; protected set; }

        /// <summary>
        /// Gets the <see cref="InstructionSequence"/> of level 0, representing an article to which
        /// all return instructions are redirected.
        /// </summary>
        public InstructionSequence ReturnBranchTarget { get; protected set; }

        /// <summary>
        /// Gets a local variable containing the return value. The value of this variable must be
        /// loaded before jumping to <see cref="ReturnBranchTarget"/> and moved into <see cref="MethodBodyDeclaration.ReturnValueVariable"/>.
        /// </summary>
        public LocalVariableSymbol ReturnValueVariable { get; protected set; }

        /// <summary>
        /// Initialized the restructurer.
        /// </summary>
        protected virtual void Initialize()
        {
            ModuleDeclaration module = this.method.Module;
            this.assets = module.Cache.GetItem(() => new Assets(module));
        }

        /// <summary>
        /// Method creating the entry block, placed before the principal block.
        /// </summary>
        /// <param name="writer"></param>
        protected virtual void CreateEntryBlock(InstructionWriter writer)
        {
            this.EntryBlock = this.method.MethodBody.CreateInstructionBlock();
            this.EntryBlock.Comment = "Entry Block";
            this.method.MethodBody.RootInstructionBlock.AddChildBlock(this.EntryBlock, NodePosition.Before, null);
        }

        /// <summary>
        /// Analyzes the original method body before it is restructured.
        /// </summary>
        /// <param name="methodBody">The original method body.</param>
        protected virtual void AnalyzeOriginalBody(MethodBodyDeclaration methodBody)
        {
            
        }

        /// <summary>
        /// Method creating the principal block.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="oldRootBlock"></param>
        protected virtual void CreatePrincipalBlock(InstructionWriter writer, InstructionBlock oldRootBlock)
        {
            this.PrincipalBlock = oldRootBlock;
            this.method.MethodBody.RootInstructionBlock.AddChildBlock(this.PrincipalBlock, NodePosition.After, null);
        }


        /// <summary>
        /// Method creating the return sequence and variable.
        /// </summary>
        protected void CreateReturnSequenceAndVariable()
        {
            MethodBodyDeclaration methodBody = this.method.MethodBody;

            // Create return variables and target when the return type is not void.
            if ( !this.method.ReturnParameter.ParameterType.IsIntrinsic(IntrinsicType.Void) )
            {
                methodBody.InitLocalVariables = true;
                this.ReturnValueVariable =
                    methodBody.RootInstructionBlock.DefineLocalVariable(
                        this.method.ReturnParameter.ParameterType, DebuggerSpecialNames.GetReturnValueVariableName(this.method.Domain)
                        );
            }

            // Create the return instruction target.
            this.ReturnBranchTarget = methodBody.CreateInstructionSequence();
            this.ReturnBranchTarget.Comment = "Initial Return Branch Target";
        }

        protected void CreateLeaveBlock(InstructionWriter writer,
                                        SymbolSequencePoint returnSymbolSequencePoint)
        {
            MethodBodyDeclaration methodBody = this.method.MethodBody;

            InstructionBlock rootBlock = methodBody.RootInstructionBlock;

            returnSymbolSequencePoint = returnSymbolSequencePoint != null
                                            ? new SymbolSequencePoint(returnSymbolSequencePoint)
                                            : SymbolSequencePoint.Hidden;

            // Create return block.
            InstructionBlock returnBlock = methodBody.CreateInstructionBlock();
            returnBlock.Comment = "Leave Block";
            rootBlock.AddChildBlock(returnBlock, NodePosition.After, this.PrincipalBlock);
            returnBlock.AddInstructionSequence(this.ReturnBranchTarget, NodePosition.After, null);
            
            writer.AttachInstructionSequence(this.ReturnBranchTarget);

            writer.EmitSymbolSequencePoint(returnSymbolSequencePoint);


            if ( this.ReturnValueVariable != null )
                writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, this.ReturnValueVariable);

            writer.EmitInstruction(OpCodeNumber.Ret);

            writer.DetachInstructionSequence();
        }

        protected void RedirectReturnInstructions(InstructionWriter writer, InstructionReader reader)
        {
            this.assets.weavingHelper.RedirectReturnInstructions(reader, writer, this.PrincipalBlock, this.ReturnBranchTarget, this.ReturnValueVariable,
                                                                 (this.options & MethodBodyRestructureOptions.UseLeave) != 0);
        }

        protected void CreateNextBlock()
        {
            // Create the NEXT block.
            this.NextBlock = this.PrincipalBlock.Nest();
        }


        /// <summary>
        /// Common implementation of the restructure methods.
        /// </summary>
        /// <param name="writer"></param>
        protected void RestructureImpl(InstructionWriter writer)
        {
            // Init
            this.Initialize();

            MethodBodyDeclaration methodBody = this.method.MethodBody;

            this.AnalyzeOriginalBody(methodBody);
            InstructionBlock oldRootBlock = methodBody.RootInstructionBlock;

            oldRootBlock.Comment = "Old Root Block";


            // Detach all body from this method body.

            oldRootBlock.Detach();


            // Create a new root block.

            InstructionBlock newRootBlock = methodBody.CreateInstructionBlock();
            newRootBlock.Comment = "New Root Block";
            methodBody.RootInstructionBlock = newRootBlock;


            //
            // Actual implementation
            // 

            // Add a block for principal code
            this.CreatePrincipalBlock(writer, oldRootBlock);

            // Add the entry block.
            if ( (this.options & MethodBodyRestructureOptions.CreateEntryBlock) != 0 )
                this.CreateEntryBlock(writer);

            // Add the entry symbol sequence point (if the method has one).
            InstructionBlock entrySymbolBlock = this.CreateEntrySymbolBlock(methodBody, writer);
            if ( entrySymbolBlock != null )
                newRootBlock.AddChildBlock(entrySymbolBlock, NodePosition.Before, null);

            // Create the return sequence and variable.
            if ( (this.options & (MethodBodyRestructureOptions.ChangeReturnInstructions |
                                  MethodBodyRestructureOptions.CreateLeaveBlock)) != 0 )
            {
                this.CreateReturnSequenceAndVariable();

                // Create leave block.
                using (InstructionReader reader = methodBody.CreateInstructionReader())
                {
                    if ( (this.options & MethodBodyRestructureOptions.CreateLeaveBlock) != 0 )
                    {
                        SymbolSequencePoint returnSymbolSequencePoint = methodBody.EntrySymbolSequencePoint != null &&
                                                                        !methodBody.EntrySymbolSequencePoint.
                                                                             Equals(methodBody.ExitSymbolSequencePoint)
                                                                            ? methodBody.ExitSymbolSequencePoint
                                                                            : null;

                        this.CreateLeaveBlock(writer, returnSymbolSequencePoint);
                    }

                    // Change return instructions.
                    if ( (this.options & MethodBodyRestructureOptions.ChangeReturnInstructions) != 0 )
                        this.RedirectReturnInstructions(writer, reader);
                }
            }

            // Create new next block.
            if ( (this.options & MethodBodyRestructureOptions.CreateNextBlock) != 0 )
                this.CreateNextBlock();

            // Method restructuring successful.
            this.Success = true;
        }

        protected virtual InstructionBlock CreateEntrySymbolBlock(MethodBodyDeclaration methodBody,
                                                                  InstructionWriter writer)
        {
            SymbolSequencePoint symbolSequencePoint = methodBody.EntrySymbolSequencePoint;

            if ( symbolSequencePoint == null )
                return null;

            InstructionBlock block = methodBody.CreateInstructionBlock();
            block.Comment = "New Entry Symbol Sequence Point Block";
            InstructionSequence sequence = block.AddInstructionSequence(null, NodePosition.After, null);

            // Add symbol instructions.
            writer.AttachInstructionSequence(sequence);
            writer.EmitSymbolSequencePoint(new SymbolSequencePoint(symbolSequencePoint));
            writer.EmitInstruction(OpCodeNumber.Nop);
            writer.DetachInstructionSequence();

            return block;
        }

        private class Assets
        {
            public readonly WeavingHelper weavingHelper;

            public Assets(ModuleDeclaration module)
            {
                this.weavingHelper = new WeavingHelper(module);
            }
        }
    }
}
