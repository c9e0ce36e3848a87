/*
 * Emits IL that builds a MethodExecutionArgs object for a woven method and stores it in a local,
 * then may write the method's identifier and its Method property into it. The constructor call
 * gets the instance (or null) and the arguments (or null). Each flag in the optimizations value
 * turns off one of these steps. The metadata references it needs come from the module cache.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.References;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;

namespace PostSharp.Sdk.AspectWeaver
{
    public class MethodExecutionAdviceArgsBuilder : AdviceArgsBuilder
    {
        readonly Assets assets;

        public MethodExecutionAdviceArgsBuilder( AspectWeaverTask task )
            : base( task, ReflectionObjectBuilder.MethodBase )
        {
            ModuleDeclaration module = task.Project.Module;
            // The constructor and set_Method references are fetched through the module cache
            // rather than looked up directly each time.
            this.assets = module.Cache.GetItem( () => new Assets( module ) );
        }

        public void EmitStoreMethodExecutionAdviceArgsIntoLocal( AspectWeaverInstance aspectWeaverInstance, IMethod targetMethod, IMethod originalTargetMethod, MethodMappingWriter methodMappingWriter, MethodMapping bindingMethodMapping, ArgumentsWriter argumentsWriter, InstructionWriter instructionWriter, MethodExecutionAdviceOptimizations optimizations, InstructionBlock instructionBlock, out ILocalStorage adviceArgsVariable )
        {
            // With SendNoThis no args object is built at all, and the out variable is null, so
            // callers must check it before loading it.
            if ( (optimizations & MethodExecutionAdviceOptimizations.SendNoThis) != 0 )
            {
                adviceArgsVariable = null;
                return;
            }

            ModuleDeclaration module = this.Task.Project.Module;

            adviceArgsVariable = methodMappingWriter.MethodMapping.DefineLocalStorage( module.FindType( typeof( MethodExecutionArgs ) ), instructionBlock, "aspectArgs", true );

            adviceArgsVariable.EmitStore
            (
                instructionWriter,
                ( writer ) =>
                {
                    // Load instance
                    if ( methodMappingWriter.MethodMapping.MethodMappingInformation.IsStatic || (optimizations & MethodExecutionAdviceOptimizations.NoInstanceToCapture) != 0 )
                    {
                        // Static methods have no instance, and NoInstanceToCapture skips loading
                        // `this`, so null is pushed as the constructor's first argument.
                        writer.EmitInstruction( OpCodeNumber.Ldnull ); // Instance                        
                    }
                    else
                    {
                        methodMappingWriter.EmitLoadInstance( false, writer );
                    }

                    // Load arguments.
                    if ( (optimizations & MethodExecutionAdviceOptimizations.NoArguments) == 0 )
                    {
                        // If the arguments writer has no load action yet, code that creates the
                        // arguments is emitted first, and the load then pushes them as the second
                        // constructor argument.
                        if ( !argumentsWriter.HasLoadArgumentsAction )
                        {
                            argumentsWriter.EmitCreateArguments( methodMappingWriter, writer );
                        }

                        argumentsWriter.EmitLoadArguments( writer );
                    }
                    else
                    {
                        // With NoArguments, null is pushed in place of the arguments.
                        instructionWriter.EmitInstruction( OpCodeNumber.Ldnull );
                    }

                    // The constructor takes the two pushed values in the order instance,
                    // arguments, and the new object is what EmitStore saves into the local.
                    instructionWriter.EmitInstructionMethod( OpCodeNumber.Newobj, this.assets.MethodExecutionEventArgsConstructor );
                }
            );

            if ( (optimizations & MethodExecutionAdviceOptimizations.NoSetMethod) == 0 )
            {
                // The identifier comes from the definition of originalTargetMethod, not
                // targetMethod.
                this.EmitSetDeclarationIdentifier( instructionWriter, adviceArgsVariable, originalTargetMethod.GetMethodDefinition() );
            }

            if ( (optimizations & MethodExecutionAdviceOptimizations.NoContextLoad) == 0 )
            {
                adviceArgsVariable.EmitLoad( instructionWriter );
                // The method mapping loads its MethodBase context item, and the lambda gives it
                // code that loads the reflection object of targetMethod.
                methodMappingWriter.EmitLoadContextItem( MethodMappingContextItem.MethodBase, module.Cache.GetType( typeof( System.Reflection.MethodBase ) ), instructionWriter, ( writer ) => this.EmitLoadReflectionObject( aspectWeaverInstance, (MetadataDeclaration) targetMethod, targetMethod.DeclaringType, writer ) );    // aspectArgs.Method           
                // set_Method takes the args local loaded just above as its target and the
                // MethodBase as its value.
                instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, this.assets.MethodExecutionArgsSetMethodMethod );

                                
                if ( bindingMethodMapping != null )
                {
                    // Marks MethodBase as an available context item in the binding method mapping
                    // once it has been loaded here.
                    bindingMethodMapping.AvailableContextItems.Add( MethodMappingContextItem.MethodBase );
                }
            }
        }

        /// <summary>
        /// Holds the MethodExecutionArgs constructor and set_Method references, both found by name
        /// in the module.
        /// </summary>
        class Assets
        {
            public readonly MethodRefDeclaration MethodExecutionEventArgsConstructor;
            public readonly IMethod MethodExecutionArgsSetMethodMethod;

            public Assets( ModuleDeclaration module )
            {
                INamedType type = (INamedType) module.FindType( typeof( MethodExecutionArgs ) );
                this.MethodExecutionEventArgsConstructor = module.Cache.GetItem<MethodRefDeclaration>( () => (MethodRefDeclaration) module.FindMethod( type, ".ctor" ) );
                this.MethodExecutionArgsSetMethodMethod = module.Cache.GetItem( () => module.FindMethod( type, "set_Method" ) );
            }
        }
    }
}
