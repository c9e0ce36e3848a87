namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines
{
    using System.Reflection;
    using PostSharp.Reflection;
    using PostSharp.Sdk;
    using PostSharp.Sdk.AspectInfrastructure;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.CodeWeaver;
    using PostSharp.Sdk.Collections;
    using PostSharp.Sdk.Utilities;

    /// <summary>
    /// A <see cref="CreateMethodBodyTransformationPipeline"/> is not so much a transformation pipeline
    /// as a transformation pipeline context. It creates an empty method body (with a ret for void,
    /// or a ldloc.$return;ret for non-void methods).
    /// </summary>
    internal class CreateMethodBodyTransformationPipeline : MethodBodyTransformationPipeline
    {
        /// <summary>
        /// Initializes a new <see cref="CreateMethodBodyTransformationPipeline"/>.
        /// </summary>
        /// <param name="task">Weaving context.</param>
        public CreateMethodBodyTransformationPipeline(AspectInfrastructureTask task)
            : base(task)
        {
        }


        /// <summary>
        /// Executes the transformation pipeline. 
        /// </summary>
        /// <param name="targetElement">The method that receives a new body.</param>
        /// <param name="transformations">Array of transformations.</param>
        /// <param name="semantic">Semantic of the method.</param>
        /// <param name="state">The transversal state, containing a method mapping and information
        /// on surrounding instruction blocks.</param>
        /// <returns>Always <b>true</b>.</returns>
        public override bool ExecutePipeline(MetadataDeclaration targetElement, IDependencyTransformationInstance[] transformations, PipelineTransversalState state, MethodSemantics semantic)
        {
            // The target is always a method definition here; any other declaration fails this
            // cast.
            MethodDefDeclaration methodDefDeclaration = (MethodDefDeclaration)targetElement;

            // The mapping works on the canonical generic instance, so transformations see the
            // method with its own generic parameters as arguments.
            CanonicalMethodMapping methodMapping = new CanonicalMethodMapping(this.Task,
                                                                     GenericHelper.GetCanonicalGenericInstance(
                                                                         methodDefDeclaration),
                                                                     methodDefDeclaration.GetGenericContext(
                                                                         GenericContextOptions.None));

            using (InstructionWriter writer = new InstructionWriter())
            {
                bool isAbstract = false;

                // The weaver skips this method, since its body is produced here rather than woven
                // from existing code.
                this.Task.CodeWeaverInternal.IgnoreMethod(methodDefDeclaration);
                CodeModel.Helpers.CompilerGeneratedAttributeHelper.AddCompilerGeneratedAttribute(methodDefDeclaration);
                methodDefDeclaration.CustomAttributes.Add(CodeModel.Helpers.CompilerGeneratedAttributeHelper.GetDebuggerNonUserCodeAttribute(methodDefDeclaration.Module));

                // If we have an abstract classe, we need to make it non-abstract at the moment.
                if ((methodDefDeclaration.Attributes & MethodAttributes.Abstract) != 0)
                {
                    // A method with a body cannot stay abstract, so the flag is cleared; Virtual
                    // is set so it still overrides and can be overridden.
                    methodDefDeclaration.Attributes &= ~MethodAttributes.Abstract;
                    methodDefDeclaration.Attributes |= MethodAttributes.Virtual;
                    // Remembered so that, after the transformations run, the declaring type can
                    // lose its abstract flag too.
                    isAbstract = true;
                }
                else if ((methodDefDeclaration.Attributes & (MethodAttributes.UnmanagedExport | MethodAttributes.PinvokeImpl)) != 0)
                {
                    // The unmanaged export and platform-invoke flags are cleared on the method
                    // before its new body is built.
                    methodDefDeclaration.Attributes &= ~(MethodAttributes.UnmanagedExport | MethodAttributes.PinvokeImpl);
                }
 

                // Add a method body.

                MethodBodyDeclaration methodBody = new MethodBodyDeclaration(  );
                methodDefDeclaration.MethodBody = methodBody;
                InstructionBlock rootInstructionBlock = methodBody.CreateInstructionBlock(  );
                methodBody.RootInstructionBlock = rootInstructionBlock;
                // Interception code goes in the first child block, so it runs before the advised
                // code block added after it.
                InstructionBlock interceptionInstructionBlock =
                    rootInstructionBlock.AddChildBlock( null, NodePosition.After, null );
                InstructionBlock advisedCodeBlock =
                    rootInstructionBlock.AddChildBlock( null, NodePosition.After, null );

                // Create the advised code.
                InstructionSequence emptySequence = advisedCodeBlock.AddInstructionSequence(
                    null,
                    NodePosition.After,
                    null);
 
                // Attach instruction sequence to the instruction writer.
              
                writer.AttachInstructionSequence(emptySequence);

                // A hidden sequence point keeps the debugger from stepping into generated
                // instructions.
                writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );


                // Create a local variable to receive the result.
                LocalVariableSymbol returnValueVariable;
                // Only a non-void method needs a return variable; a void body is just ret.
                if ( !methodDefDeclaration.ReturnParameter.ParameterType.IsIntrinsic( IntrinsicType.Void ) )
                {
                    // Locals must be zero-initialized, because the empty body returns the variable
                    // without any store having run.
                    methodDefDeclaration.MethodBody.InitLocalVariables = true;

                    returnValueVariable =
                    rootInstructionBlock.DefineLocalVariable(
                        methodDefDeclaration.ReturnParameter.ParameterType,
                        DebuggerSpecialNames.GetReturnValueVariableName( methodDefDeclaration.Domain ) );                    
                    
                    // The empty body loads the return variable and returns it, giving the default
                    // value until a transformation writes to it.
                    writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, returnValueVariable);
                }
                else
                {
                    returnValueVariable = null;
                }
                
                writer.EmitInstruction(OpCodeNumber.Ret);
 
                writer.DetachInstructionSequence();

                // Transformations receive the return variable and the empty sequence so they can
                // put code before the final load and ret.
                this.ExecuteMethodBodyTransformationPipeline(methodDefDeclaration, targetElement, semantic,
                                                             interceptionInstructionBlock, transformations,
                                                             methodMapping, returnValueVariable,
                                                             emptySequence, methodDefDeclaration.DeclaringType, 
                                                             state);

                if (isAbstract)
                {
                    // If no one uses the "Abstract 'we have an abstract method' flag" of the type, drop the flag.

                    bool hasRemainingAbstractMethod = false;
                    // Checked after the transformations, which may have implemented other abstract
                    // methods of the same type.
                    foreach (MethodDefDeclaration method in methodDefDeclaration.DeclaringType.Methods)
                    {
                        if ((method.Attributes & MethodAttributes.Abstract) != 0) 
                        {
                            hasRemainingAbstractMethod = true;
                            break;
                        }
                    }

                    if ( !hasRemainingAbstractMethod )
                    {
                        CoreTrace.AspectWeaver.WriteLine( "The type {{{0}}} has no abstract method yet. Remove the abstract flag.", methodDefDeclaration.DeclaringType );
                        // With no abstract method left, the type can be instantiated, so its
                        // abstract flag is dropped.
                        methodDefDeclaration.DeclaringType.Attributes &= ~TypeAttributes.Abstract;

                        foreach (MethodDefDeclaration method in methodDefDeclaration.DeclaringType.Methods) 
                        {
                            if (method.Name == ".ctor")
                            {
                                // Convert protected constructors to public ones.
                                if ((method.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Family)
                                {
                                    CoreTrace.AspectWeaver.WriteLine( "Making the constructor {{{0}}} public.", method );
                                    // Protected constructors become public so the now-concrete
                                    // type can be created from outside its hierarchy.
                                    method.Attributes = (method.Attributes & ~MethodAttributes.MemberAccessMask) | MethodAttributes.Public;
                                }
                            }
                        
                        }

                    } 
                }
            }

            // This pipeline has no failing path.
            return true;

        }
    }
}
