/*
 * Weaves an aspect's entry, success, exception and exit handlers around a target method body,
 * building a MethodExecutionArgs object that the handlers receive. The outer class holds the four
 * handler references and their optimization flags, derives the declared effects and a display
 * name, and creates one instance per aspect application. That instance builds an Implementation,
 * which drives the MethodBodyWrappingImplementation base through the ImplementOnEntry,
 * ImplementOnException, ImplementOnSuccess and ImplementOnExit overrides. When several such
 * transformations wrap the same method, a SharedState object passed through the pipeline state
 * lets a later one reuse the args local and cached arguments built by an earlier one, adding only
 * the missing parts. After the entry block is woven, the redirection's method mapping is replaced
 * so that later code reads the MethodBase from the args object, and accessor references are
 * resolved once per module in Assets.
 */
using System;
using System.Reflection;
using System.Text;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;
using PostSharp.Reflection;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Transformation that wraps a method body with calls to the entry, success, exception and exit handlers,
    /// passing them a <see cref="T:MethodExecutionArgs"/>.
    /// </summary>
    internal sealed class OnMethodBoundaryTransformation : MethodBodyTransformation
    {
        /// <summary>
        /// Handler called at method entry. It may be null only when onEntryMethodOptimizations
        /// contains IgnoreAdvice, as the constructor asserts; the exception, exit and success
        /// handler fields follow the same rule with their own flags.
        /// </summary>
        private readonly GenericMethodReference onEntryMethodImpl;
        /// <summary>
        /// Flags naming the parts of the args object that the entry handler does not read or write.
        /// They are combined with the other handlers' flags by bitwise AND, so a part is left out
        /// only when every handler involved ignores it.
        /// </summary>
        private readonly MethodExecutionAdviceOptimizations onEntryMethodOptimizations;
        private readonly GenericMethodReference onExceptionMethodImpl;
        private readonly MethodExecutionAdviceOptimizations onExceptionMethodOptimizations;
        private readonly GenericMethodReference onExitMethodImpl;
        private readonly MethodExecutionAdviceOptimizations onExitMethodOptimizations;
        private readonly GenericMethodReference onSuccessMethodImpl;
        private readonly MethodExecutionAdviceOptimizations onSuccessMethodOptimizations;
        /// <summary>
        /// Accessor and type references resolved once per module and kept in the module cache, so
        /// every transformation of this type in that module shares them.
        /// </summary>
        private readonly Assets assets;
        /// <summary>
        /// Emits code that creates a MethodExecutionArgs, stores it into a local and loads
        /// reflection objects; the entry, exception and exit/success paths all use it.
        /// </summary>
        private readonly MethodExecutionAdviceArgsBuilder adviceArgsBuilder;
        /// <summary>
        /// True when, for both the get and the set method-execution-tag flags, at least one handler
        /// lacks that ignore flag. It decides whether an earlier boundary transformation's args
        /// local may be reused on the same method.
        /// </summary>
        private readonly bool usesMethodExecutionTag;

        /// <summary>
        /// Initializes a new <see cref="OnMethodBoundaryTransformation"/>.
        /// </summary>
        /// <param name="onEntryMethodImpl">A method to be invoked on method boundaries.</param>
        /// <param name="onEntryMethodOptimizations">Optimizations for the <paramref name="onEntryMethodImpl"/> method.</param>
        /// <param name="onExceptionMethodImpl">A method to be invoked when an exception is thrown.</param>
        /// <param name="onExceptionMethodOptimizations">Optimizations for the <paramref name="onExceptionMethodImpl"/> method.</param>
        /// <param name="onExitMethodImpl">A method to be invoked on method exit.</param>
        /// <param name="onExitMethodOptimizations">Optimizations for the <paramref name="onExitMethodImpl"/> method.</param>
        /// <param name="onSuccessMethodImpl">A method to be invoked on method success.</param>
        /// <param name="onSuccessMethodOptimizations">Optimizations for the <paramref name="onSuccessMethodImpl"/> method.</param>
        public OnMethodBoundaryTransformation(AspectWeaver parent,
                                              GenericMethodReference onEntryMethodImpl,
                                              MethodExecutionAdviceOptimizations onEntryMethodOptimizations,
                                              GenericMethodReference onExceptionMethodImpl,
                                              MethodExecutionAdviceOptimizations onExceptionMethodOptimizations,
                                              GenericMethodReference onExitMethodImpl,
                                              MethodExecutionAdviceOptimizations onExitMethodOptimizations,
                                              GenericMethodReference onSuccessMethodImpl,
                                              MethodExecutionAdviceOptimizations onSuccessMethodOptimizations)
            : base(parent)
        {
            // A handler reference is required only for an advice that is not marked IgnoreAdvice;
            // an ignored advice may be passed as null.
            if ((onEntryMethodOptimizations & MethodExecutionAdviceOptimizations.IgnoreAdvice) == 0)
                ExceptionHelper.AssertArgumentNotNull(onEntryMethodImpl, "onEntryMethodImpl");
            if ((onSuccessMethodOptimizations & MethodExecutionAdviceOptimizations.IgnoreAdvice) == 0)
                ExceptionHelper.AssertArgumentNotNull(onSuccessMethodImpl, "onSuccessMethodImpl");
            if ((onExceptionMethodOptimizations & MethodExecutionAdviceOptimizations.IgnoreAdvice) == 0)
                ExceptionHelper.AssertArgumentNotNull(onExceptionMethodImpl, "onExceptionMethodImpl");
            if ((onExitMethodOptimizations & MethodExecutionAdviceOptimizations.IgnoreAdvice) == 0)
                ExceptionHelper.AssertArgumentNotNull(onExitMethodImpl, "onExitMethodImpl");
            this.onEntryMethodImpl = onEntryMethodImpl;
            this.onEntryMethodOptimizations = onEntryMethodOptimizations;
            this.onExceptionMethodImpl = onExceptionMethodImpl;
            this.onExceptionMethodOptimizations = onExceptionMethodOptimizations;
            this.onExitMethodImpl = onExitMethodImpl;
            this.onExitMethodOptimizations = onExitMethodOptimizations;
            this.onSuccessMethodImpl = onSuccessMethodImpl;
            this.onSuccessMethodOptimizations = onSuccessMethodOptimizations;

            this.adviceArgsBuilder = new MethodExecutionAdviceArgsBuilder(this.AspectWeaverTask);
            ModuleDeclaration module = AspectInfrastructureTask.Project.Module;
            // Assets is built on the first request for this module and reused afterwards.
            this.assets = module.Cache.GetItem(() => new Assets(module));

            // Every instance declares the Custom effect; ChangeControlFlow is added below only
            // when some handler may set the flow behavior.
            this.Effects.Add("Custom");

            // The AND keeps IgnoreSetFlowBehavior only if all four handlers carry it. Example: if
            // only onEntry lacks the flag, the AND clears it, the test yields zero and
            // ChangeControlFlow is declared.
            if ((this.onEntryMethodOptimizations & this.onExceptionMethodOptimizations
                 & this.onSuccessMethodOptimizations &
                 this.onExitMethodOptimizations & MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior) == 0)
                this.Effects.Add("ChangeControlFlow");

            // Inverting each flag set and OR-ing the results gives a bit for every optimization
            // that at least one handler does not ignore; the comparison then requires both tag
            // bits to be in that union. Example: entry may set the tag and exit may read it, so
            // both bits survive and the result is true. If every handler ignores getting the tag,
            // the result is false.
            this.usesMethodExecutionTag = ((~onEntryMethodOptimizations | ~onSuccessMethodOptimizations |
                                            ~onExitMethodOptimizations | ~onExceptionMethodOptimizations)
                                           &
                                           (MethodExecutionAdviceOptimizations.IgnoreGetMethodExecutionTag |
                                            MethodExecutionAdviceOptimizations.IgnoreSetMethodExecutionTag)) ==
                                          (MethodExecutionAdviceOptimizations.IgnoreGetMethodExecutionTag |
                                           MethodExecutionAdviceOptimizations.IgnoreSetMethodExecutionTag);
        }

        /// <summary>
        /// Builds text such as "Wrapped by advice(s) OnEntry, OnExit", listing the non-ignored
        /// handlers in the order entry, success, exception, exit. When all of them are ignored,
        /// only the prefix remains.
        /// </summary>
        public override string GetDisplayName( MethodSemantics semantic )
        {
            StringBuilder stringBuilder = new StringBuilder( );
            stringBuilder.Append( "Wrapped by advice(s) " );
            bool comma = false;
            AddHandlerDisplayName(stringBuilder, onEntryMethodOptimizations, onEntryMethodImpl, ref comma);
            AddHandlerDisplayName(stringBuilder, onSuccessMethodOptimizations, onSuccessMethodImpl, ref comma);
            AddHandlerDisplayName(stringBuilder, onExceptionMethodOptimizations, onExceptionMethodImpl, ref comma);
            AddHandlerDisplayName(stringBuilder, onExitMethodOptimizations, onExitMethodImpl, ref comma);
            return stringBuilder.ToString( );
        }

        /// <summary>
        /// Appends one handler's method name unless the advice is ignored. comma starts false and
        /// is set after the first name, so separators appear only between names.
        /// </summary>
        private static void AddHandlerDisplayName(StringBuilder stringBuilder,
                                                  MethodExecutionAdviceOptimizations opt, GenericMethodReference method,
                                                  ref bool comma)
        {
            if ((opt & MethodExecutionAdviceOptimizations.IgnoreAdvice) == 0)
            {
                if (comma)
                    stringBuilder.Append(", ");
                else
                    comma = true;
                stringBuilder.Append(method.Method.Name);
            }
        }

        /// <summary>
        /// Creates the per-application instance. A null exceptionType falls back to the module's
        /// System.Exception reference in the instance constructor.
        /// </summary>
        public AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance, ITypeSignature exceptionType)
        {
            return new OnMethodBoundaryTransformationInstance(this, aspectWeaverInstance, exceptionType);
        }

        /// <summary>
        /// Per-application state: the exception type to catch and the owning transformation.
        /// Implement builds a fresh Implementation from it for each woven method body.
        /// </summary>
        private class OnMethodBoundaryTransformationInstance : MethodBodyTransformationInstance
        {
            private readonly ITypeSignature exceptionType;
            private readonly OnMethodBoundaryTransformation parent;

            public OnMethodBoundaryTransformationInstance( OnMethodBoundaryTransformation parent, AspectWeaverInstance aspectWeaverInstance , ITypeSignature exceptionType) : base( parent, aspectWeaverInstance )
            {
                this.exceptionType = exceptionType ?? parent.assets.ExceptionType;
                this.parent = parent;
            }

            /// <summary>
            /// Requests no special body-transformation options for any target or semantic.
            /// </summary>
            public override MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement, MethodSemantics semantic)
            {
                return MethodBodyTransformationOptions.None;
            }

            
            /// <summary>
            /// Resolves the target as a method definition and instantiates it with the mapping's
            /// generic map, so a generic target is handled through its generic instance.
            /// Implementation then weaves the body.
            /// </summary>
            public override void Implement(MethodBodyTransformationContext context)
            {          
                AddSymJoinPoint(context);

                MethodDefDeclaration targetMethod = (MethodDefDeclaration) context.OriginalTargetElement;

                Implementation impl = new Implementation(this, context, targetMethod.GetGenericInstance(context.MethodMapping.GenericMap) );
                impl.Implement();
            }


            #region Nested type: Implementation

            /// <summary>
            /// Weaves one method body. Implement decides which handler blocks are needed and calls
            /// the base, which invokes the ImplementOn* overrides. The exception, success and exit
            /// blocks read aspectArgsVariable and onEntryCombinedOptimizations, which
            /// ImplementOnEntry sets; when no entry block ran, they build their own args object.
            /// </summary>
            private class Implementation : MethodBodyWrappingImplementation
            {
                private readonly OnMethodBoundaryTransformation parent;
                private readonly OnMethodBoundaryTransformationInstance parentInstance;
                /// <summary>
                /// Local holding the args object built on entry or reused from an earlier boundary
                /// transformation; null while no entry block has created one.
                /// </summary>
                private LocalVariableSymbol aspectArgsVariable;
                /// <summary>
                /// Local that receives the caught exception at the start of the exception block.
                /// </summary>
                private LocalVariableSymbol exceptionLocal;
                /// <summary>
                /// Taken from the mapping information. When true, ref and out parameters are copied
                /// between the method and the arguments around each handler whose flags allow it.
                /// </summary>
                private readonly bool hasByRefParameter;
                /// <summary>
                /// True only for instance methods of value types; it stays false for static methods
                /// because the classification check is skipped.
                /// </summary>
                private readonly bool isStruct;
                private readonly MethodMapping methodMapping;
                /// <summary>
                /// Builds or loads the Arguments object for the target's signature. The entry path
                /// uses it directly and the other paths work on clones.
                /// </summary>
                private readonly ArgumentsWriter entryArgumentsWriter;
                /// <summary>
                /// Set in Implement; false skips the whole entry block, including creation of the
                /// args object.
                /// </summary>
                private bool hasOnEntry;
                private readonly MethodMappingWriter entryMethodMappingWriter;
                /// <summary>
                /// Optimizations that the entry-built args object satisfies. It is first taken from
                /// shared state, then recomputed in ImplementOnEntry, and the exception path uses
                /// it to find what is still missing.
                /// </summary>
                private MethodExecutionAdviceOptimizations onEntryCombinedOptimizations;
                /// <summary>
                /// State left by an earlier boundary transformation in the pipeline;
                /// ImplementOnEntry replaces it with the state handed to the next one.
                /// </summary>
                private SharedState sharedState;
                /// <summary>
                /// Generic instance of the target method, passed to the args builder and used to
                /// load its reflection object.
                /// </summary>
                private readonly IMethod targetMethod;





                public Implementation( OnMethodBoundaryTransformationInstance parent, MethodBodyTransformationContext context, IMethod targetMethod)
                    : base(parent.parent.AspectInfrastructureTask, context)
                {
                    this.parent = parent.parent;
                    this.parentInstance = parent;
                    this.targetMethod = targetMethod;
                    methodMapping = context.MethodMapping;
                    // The arguments writer is chosen for the mapped signature, and the mapping
                    // writer emits the loads and stores of this and the parameters for the entry
                    // path.
                    this.entryArgumentsWriter = ArgumentsWriter.GetArgumentsWriter( methodMapping.MethodSignature);
                    this.entryMethodMappingWriter = methodMapping.CreateWriter();
                    hasByRefParameter = methodMapping.MethodMappingInformation.HasByRefParameter;
                    if (!methodMapping.MethodMappingInformation.IsStatic)
                        isStruct = (bool)methodMapping.InstanceType.BelongsToClassification(
                                                      TypeClassifications.ValueType);
                }

                public void Implement()
                {
                    // && binds tighter than ||, so an entry block is woven when the entry handler
                    // is active or when exit and success do not both ignore the event args. In the
                    // second case the block only creates the args object those handlers will read.
                    hasOnEntry = this.parent.onEntryMethodImpl != null &&
                                 (this.parent.onEntryMethodOptimizations &
                                  MethodExecutionAdviceOptimizations.IgnoreAdvice) !=
                                 MethodExecutionAdviceOptimizations.IgnoreAdvice ||
                                 (this.parent.onExitMethodOptimizations & this.parent.onSuccessMethodOptimizations &
                                  MethodExecutionAdviceOptimizations.IgnoreEventArgs) !=
                                 MethodExecutionAdviceOptimizations.IgnoreEventArgs;
                    // Success and exit blocks are woven only for a non-null handler that is not
                    // ignored.
                    bool hasOnSuccess = this.parent.onSuccessMethodImpl != null &&
                                        (this.parent.onSuccessMethodOptimizations &
                                         MethodExecutionAdviceOptimizations.IgnoreAdvice) !=
                                        MethodExecutionAdviceOptimizations.IgnoreAdvice;
                    bool hasOnExit = this.parent.onExitMethodImpl != null && (this.parent.onExitMethodOptimizations &
                                                                              MethodExecutionAdviceOptimizations.
                                                                                  IgnoreAdvice) !=
                                     MethodExecutionAdviceOptimizations.IgnoreAdvice;
                    // Besides an active exception handler, an active exit handler that reads the
                    // exception (its flags lack IgnoreGetException) also makes this true.
                    bool hasOnException = this.parent.onExceptionMethodImpl != null &&
                                          ((this.parent.onExceptionMethodOptimizations &
                                                                      MethodExecutionAdviceOptimizations.
                                                                          IgnoreAdvice) !=
                                           MethodExecutionAdviceOptimizations.IgnoreAdvice) ||
                                           (hasOnExit && (this.parent.onExitMethodOptimizations &
                                                                      MethodExecutionAdviceOptimizations.
                                                                          IgnoreGetException) == 0);

                    // Reads the state that an earlier boundary transformation stored under this
                    // type's key. It applies only if it was recorded for the same method as this
                    // body.
                    sharedState =
                        (SharedState)Context.GetPipelineStateItem(typeof(OnMethodBoundaryTransformation));                  
                   
                    if (sharedState != null &&
                        sharedState.Method == Context.InstructionBlock.MethodBody.Method)
                    {
                        // The earlier args local is reused unless both that chain and this
                        // transformation use the method execution tag; in that case
                        // ImplementOnEntry creates a separate args object.
                        if (!sharedState.UsesMethodExecutionTag || !this.parent.usesMethodExecutionTag)
                            aspectArgsVariable = sharedState.AspectArgsVariable;                  
                        // Reuses the cached Arguments local so the arguments object is not built
                        // twice.
                        if (sharedState.ArgsVariable != null)
                            entryArgumentsWriter.SetLoadArgumentsFromVariable(sharedState.ArgsVariable);
                        onEntryCombinedOptimizations = sharedState.Optimizations;
                    }    

                    // Calls the base wrapper with the success and exit flags and, when an
                    // exception block is needed, the single exception type to catch.
                    Implement(true,
                              hasOnSuccess, hasOnExit, hasOnException
                                  ? new ITypeSignature[] { parentInstance.exceptionType }
                                  : null);

                    // Registers the redirection whose pipeline state and method mapping
                    // ImplementOnEntry updates.
                    Context.AddRedirection(Redirection);
                }


                /// <summary>
                /// Uses callvirt only for a virtual method that can still be overridden, meaning
                /// neither the method nor its declaring type is sealed; otherwise a direct call is
                /// emitted. The method is translated into the woven module before emission.
                /// </summary>
                private void EmitCallHandler(IMethod method, InstructionWriter writer)
                {
                    writer.EmitInstructionMethod(
                        method.IsVirtual && !method.IsSealed && !method.DeclaringType.IsSealed
                        ? OpCodeNumber.Callvirt
                        : OpCodeNumber.Call,
                        method.TranslateMethod(parent.AspectInfrastructureTask.Project.Module));
                }

                /// <summary>
                /// Emits the entry block. It creates or completes the args object, calls the entry
                /// handler, writes a value-type instance back, handles an early return requested
                /// through FlowBehavior, and finally publishes the args local to later
                /// transformations.
                /// </summary>
                protected override void ImplementOnEntry(InstructionBlock block, InstructionWriter instructionWriter)
                {
                    if (!hasOnEntry)
                        return;

                    MethodBodyDeclaration body = block.MethodBody;
                    // The new sequence is inserted before all others so the entry code runs first;
                    // the hidden sequence point keeps the debugger from stepping into it.
                    InstructionSequence entrySequence = block.MethodBody.CreateInstructionSequence();
                    block.AddInstructionSequence(entrySequence,
                                                 NodePosition.Before, null);
                    instructionWriter.AttachInstructionSequence(entrySequence);
                    instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                    // One args object serves entry, success and exit, so only the parts all three
                    // ignore are left out. Example: entry ignores the arguments but exit reads
                    // them, so the AND clears IgnoreGetArguments and the arguments are built here.
                    onEntryCombinedOptimizations = parent.onEntryMethodOptimizations & parent.onExitMethodOptimizations
                                                   & parent.onSuccessMethodOptimizations;


                    // Without a reusable local, a new args object is emitted and its local
                    // returned through the out parameter. With one, only the parts that the
                    // earlier transformation skipped are added to it.
                    if (aspectArgsVariable == null)
                        parent.adviceArgsBuilder.EmitStoreMethodExecutionAdviceArgsIntoLocal(
                            parentInstance.AspectWeaverInstance,
                            targetMethod,
                            entryMethodMappingWriter,
                            Redirection.MethodMapping, entryArgumentsWriter, instructionWriter,
                            onEntryCombinedOptimizations,
                            parentInstance.AspectWeaverInstance.GetRuntimeReflectionObjectField(
                                ReflectionObjectBuilder.MethodBase,
                                Context.OriginalTargetElement), Context.InstructionBlock, out aspectArgsVariable);
                    else
                        EmitCompleteEventArgs(sharedState.Optimizations, onEntryCombinedOptimizations,
                                              aspectArgsVariable, entryArgumentsWriter, instructionWriter,
                                              entryMethodMappingWriter);

                    LocalVariableSymbol argsVariable = null;

                    if (parent.onEntryMethodImpl != null &&
                        (parent.onEntryMethodOptimizations & MethodExecutionAdviceOptimizations.IgnoreAdvice) !=
                        MethodExecutionAdviceOptimizations.IgnoreAdvice)
                    {
                        // Instance handlers need the aspect's runtime instance as receiver; static
                        // ones do not.
                        if (!parent.onEntryMethodImpl.Method.IsStatic)
                            parentInstance.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(
                                instructionWriter, entryMethodMappingWriter);
                        // The builder may leave the local null, in which case the handler receives
                        // null.
                        if (aspectArgsVariable != null)
                            instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, aspectArgsVariable);
                        else
                            instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);

                        EmitCallHandler(parent.onEntryMethodImpl.GetInstance(parentInstance.AspectWeaverInstance.AspectType), instructionWriter);

                        // Keeps the arguments cache local so a following transformation can load
                        // it instead of rebuilding it.
                        argsVariable = entryArgumentsWriter.CacheVariable;
                        // For value types the handler sees a boxed copy of this. Unless the entry
                        // handler ignores setting the instance, args.Instance is read back and
                        // stored into this, so changes reach the struct.
                        if (isStruct &&
                            (parent.onEntryMethodOptimizations & MethodExecutionAdviceOptimizations.IgnoreSetInstance) ==
                            0)
                        {                            
                            entryMethodMappingWriter.EmitStoreInstance( true, instructionWriter, writer =>
                                                                                                     {
                                                                                                         instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, aspectArgsVariable );
                                                                                                         instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, parent.assets.GetInstanceMethod );
                                                                                                     } );

                        }

                        // When the handler may set FlowBehavior, a Return value short-circuits the
                        // method: the original body is skipped and the value from args.ReturnValue
                        // is returned.
                        if ((parent.onEntryMethodOptimizations &
                             MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior) == 0)
                        {
                            // Two sequences are appended after the entry sequence: replaceSequence
                            // holds the early-return code, and the empty nextSequence is the
                            // branch target for continuing normally.
                            InstructionSequence replaceSequence = body.CreateInstructionSequence();
                            block.AddInstructionSequence(replaceSequence,
                                                         NodePosition.After, null);

                            InstructionSequence nextSequence = body.CreateInstructionSequence();
                            block.AddInstructionSequence(nextSequence,
                                                         NodePosition.After, null);

                            // Emits the test "if args.FlowBehavior differs from Return, go to
                            // nextSequence"; bne.un compares the two int values.
                            instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, aspectArgsVariable);
                            instructionWriter.EmitInstructionMethod(OpCodeNumber.Call,
                                                                    parent.assets.GetFlowBehaviorMethod);
                            instructionWriter.EmitInstructionInt32(OpCodeNumber.Ldc_I4,
                                                                   (int)FlowBehavior.Return);
                            instructionWriter.EmitBranchingInstruction(OpCodeNumber.Bne_Un, nextSequence);
                            instructionWriter.DetachInstructionSequence();

                            instructionWriter.AttachInstructionSequence(replaceSequence);
                            ITypeSignature returnType = methodMapping.MethodSignature.ReturnType;

                            // The ref-parameter write-back on this early-return path uses a clone
                            // of the entry arguments writer.
                            ArgumentsWriter cloneEntryArgumentsWriter = entryArgumentsWriter.Clone();

                            // Before the early return, ref and out parameters are written from the
                            // arguments, unless the entry handler ignores setting arguments.
                            if (hasByRefParameter &&
                                (parent.onEntryMethodOptimizations &
                                 MethodExecutionAdviceOptimizations.IgnoreSetArguments) == 0)
                                cloneEntryArgumentsWriter.EmitStoreByRefArguments(entryMethodMappingWriter,
                                                                                  instructionWriter);


                            // A non-void method returns args.ReturnValue converted from object to
                            // the declared return type.
                            if (!returnType.Is(IntrinsicType.Void))
                            {
                                instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc,
                                                                               aspectArgsVariable);
                                instructionWriter.EmitInstructionMethod(OpCodeNumber.Call,
                                                                        parent.assets.GetReturnValueMethod);
                                instructionWriter.EmitConvertFromObject(returnType);
                                // Inside a protected region, the value goes to the shared return
                                // variable and control leaves to the common exit target. Otherwise
                                // the value stays on the stack for a plain ret.
                                if (Context.LeaveBranchTarget != null)
                                    instructionWriter.EmitInstructionLocalVariable(
                                        OpCodeNumber.Stloc, Context.ReturnValueVariable);
                            }

                            if (Context.LeaveBranchTarget != null)
                                instructionWriter.EmitBranchingInstruction(OpCodeNumber.Leave, Context.LeaveBranchTarget);
                            else
                                instructionWriter.EmitInstruction(OpCodeNumber.Ret);
                        }
                    }
                    instructionWriter.EmitNopIfNecessary();
                    instructionWriter.DetachInstructionSequence();
                    // Publishes state for the next boundary transformation on this method.
                    // UsesMethodExecutionTag accumulates along the chain, so once any earlier
                    // transformation uses the tag, later tag-using ones do not share the args
                    // object.
                    sharedState = new SharedState()
                                      {
                                          AspectArgsVariable = aspectArgsVariable,
                                          ArgsVariable = argsVariable,
                                          Method = (MethodDefDeclaration)Context.TargetElement,
                                          Optimizations = onEntryCombinedOptimizations,
                                          UsesMethodExecutionTag = (sharedState != null && sharedState.UsesMethodExecutionTag) || parent.usesMethodExecutionTag
                                      };

                    // Stored on the redirection so the next transformation in the pipeline
                    // receives it through its context.
                    Redirection.SetPipelineStateItem(typeof(OnMethodBoundaryTransformation),
                                                     sharedState);

                    // Later code that reads the MethodBase through this mapping gets it from
                    // args.Method instead of another lookup.
                    Redirection.MethodMapping = new OnMethodBoundaryMethodMapping(methodMapping, aspectArgsVariable,
                                                                                  parent.assets);
                }



                /// <summary>
                /// For every parameter whose type is a managed pointer (ref or out), emits
                /// EmitStoreByRefArgument on the given writer; other parameters are skipped. The
                /// exception and exit/success paths call it before a handler that may read
                /// arguments, while the copy after the handler uses EmitStoreByRefArguments.
                /// </summary>
                private void EmitLoadByRefArguments(ArgumentsWriter argumentsWriter, MethodMappingWriter methodMappingWriter,
                                                    InstructionWriter instructionWriter) 
                { 
                    for (int index = 0; index < methodMapping.MethodSignature.ParameterCount; index++)
                    {
                       ITypeSignature parameterType = methodMapping.MethodSignature.GetParameterType(index);
                        if ((bool)parameterType.BelongsToClassification(
                                      TypeClassifications.ManagedPointer))
                            argumentsWriter.EmitStoreByRefArgument(index, methodMappingWriter,
                                                                   instructionWriter);
                    }
                }

                /// <summary>
                /// Emits the catch block. It stores the exception, prepares the args object, calls
                /// the exception handler and writes ref parameters back. It then rethrows or, when
                /// the handler may set FlowBehavior, dispatches on that value.
                /// </summary>
                protected override void ImplementOnException(InstructionBlock block, ITypeSignature exceptionType,
                                                             InstructionWriter instructionWriter)
                {
                    MethodBodyDeclaration body = block.MethodBody;

                    // Declared in the root block, so it is a body-wide local; the debugger special
                    // name marks it as short-lived.
                    exceptionLocal = body.RootInstructionBlock.DefineLocalVariable(parentInstance.exceptionType,
                                                                                   DebuggerSpecialNames.
                                                                                       GetVariableSpecialName(
                                                                                           "exception",
                                                                                           DebuggerSpecialVariableKind.
                                                                                               ShortLived));

                    InstructionSequence entrySequence = body.CreateInstructionSequence();
                    block.AddInstructionSequence(entrySequence,
                                                 NodePosition.Before, null);
                    instructionWriter.AttachInstructionSequence(entrySequence);
                    instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
                    // On catch entry the exception object is on the evaluation stack. Storing it
                    // first leaves the stack empty for the calls that follow.
                    instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, exceptionLocal);

                    // The clones keep this path's argument and mapping state separate from the
                    // entry writers.
                    ArgumentsWriter cloneEntryArgumentsWriter = entryArgumentsWriter.Clone( );
                    MethodMappingWriter cloneEntryMethodMappingWriter = entryMethodMappingWriter.Clone( );

                    // Starts from the entry-built args local. A new one is created only if none
                    // exists and the handler reads event args.
                    LocalVariableSymbol onBoundaryCombinedVariable = this.aspectArgsVariable;

                    if (onBoundaryCombinedVariable == null && (parent.onExceptionMethodOptimizations & MethodExecutionAdviceOptimizations.IgnoreEventArgs) == 0)
                    {
                        parent.adviceArgsBuilder.EmitStoreMethodExecutionAdviceArgsIntoLocal(parentInstance.AspectWeaverInstance,
                            Context.TargetElement as MethodDefDeclaration, cloneEntryMethodMappingWriter, null, cloneEntryArgumentsWriter, instructionWriter,
                            parent.onExceptionMethodOptimizations,
                            parentInstance.AspectWeaverInstance.GetRuntimeReflectionObjectField(ReflectionObjectBuilder.MethodBase,
                                                                             Context.OriginalTargetElement), Context.InstructionBlock, out onBoundaryCombinedVariable);
                    }
                    else
                        EmitCompleteEventArgs(onEntryCombinedOptimizations, parent.onExceptionMethodOptimizations,
                                              onBoundaryCombinedVariable, cloneEntryArgumentsWriter,
                                              instructionWriter,
                                              cloneEntryMethodMappingWriter);


                    // Unless the handler ignores it, args.Exception is set to the caught exception
                    // before the handler runs.
                    if ((parent.onExceptionMethodOptimizations & MethodExecutionAdviceOptimizations.IgnoreGetException) == 0)
                    {
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, onBoundaryCombinedVariable);
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, exceptionLocal);
                        instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, parent.assets.SetExceptionMethod);
                    }


                    if (hasByRefParameter &&
                        (parent.onExceptionMethodOptimizations &
                         MethodExecutionAdviceOptimizations.IgnoreGetArguments) == 0)
                        EmitLoadByRefArguments(cloneEntryArgumentsWriter, cloneEntryMethodMappingWriter, instructionWriter);

                    // Loads the aspect instance as receiver only for an instance handler.
                    if (!parent.onExceptionMethodImpl.Method.IsStatic)
                        parentInstance.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(instructionWriter,
                                                                                      cloneEntryMethodMappingWriter);
                    if (onBoundaryCombinedVariable != null)
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, onBoundaryCombinedVariable);
                    else
                        instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);
                    EmitCallHandler(parent.onExceptionMethodImpl.GetInstance(parentInstance.AspectWeaverInstance.AspectType), instructionWriter);

                    // After the handler, ref and out parameters are written from the arguments it
                    // may have changed, unless it ignores setting arguments.
                    if (hasByRefParameter &&
                        (parent.onExceptionMethodOptimizations &
                         MethodExecutionAdviceOptimizations.IgnoreSetArguments) == 0)
                        cloneEntryArgumentsWriter.EmitStoreByRefArguments(cloneEntryMethodMappingWriter,
                                                                          instructionWriter);

                    // Clears args.Exception, then reads FlowBehavior and branches on it through a
                    // switch.
                    if ((parent.onExceptionMethodOptimizations &
                         MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior) == 0)
                    {
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, onBoundaryCombinedVariable);
                        instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);
                        instructionWriter.EmitInstructionMethod(OpCodeNumber.Call,
                                                                parent.assets.SetExceptionMethod);
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, onBoundaryCombinedVariable);
                        instructionWriter.EmitInstructionMethod(OpCodeNumber.Call,
                                                                parent.assets.GetFlowBehaviorMethod);

                        // Three sequences are appended after the catch entry and serve as switch
                        // targets: defaultSequence rethrows, replaceSequence returns a value, and
                        // rethrowSequence is a separate target.
                        InstructionSequence defaultSequence = body.CreateInstructionSequence();
                        block.AddInstructionSequence(defaultSequence,
                                                     NodePosition.After, null);

                        InstructionSequence replaceSequence = body.CreateInstructionSequence();
                        block.AddInstructionSequence(replaceSequence,
                                                     NodePosition.After, null);

                        InstructionSequence rethrowSequence = body.CreateInstructionSequence();
                        block.AddInstructionSequence(rethrowSequence,
                                                     NodePosition.After, null);

                        // Targets by position: values 0 and 2 go to defaultSequence, 1 to
                        // rethrowSequence and 3 to replaceSequence. Values outside 0 to 3 continue
                        // after the switch, as IL switch does.
                        instructionWriter.EmitSwitchInstruction(new[]
                                                                    {
                                                                        defaultSequence,
                                                                        rethrowSequence,
                                                                        defaultSequence,
                                                                        replaceSequence
                                                                    }
                            );
                        instructionWriter.DetachInstructionSequence();

                        instructionWriter.AttachInstructionSequence(defaultSequence);
                        // rethrow raises the caught exception again with its original stack trace.
                        instructionWriter.EmitInstruction(OpCodeNumber.Rethrow);
                        instructionWriter.DetachInstructionSequence();

                        // replaceSequence swallows the exception. For a non-void method it stores
                        // args.ReturnValue into the return variable, then it leaves the protected
                        // region to the common exit target.
                        instructionWriter.AttachInstructionSequence(replaceSequence);
                        ITypeSignature returnType = methodMapping.MethodSignature.ReturnType;
                        if (!returnType.Is(IntrinsicType.Void))
                        {
                            instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, onBoundaryCombinedVariable);
                            instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, parent.assets.GetReturnValueMethod);
                            instructionWriter.EmitConvertFromObject(returnType);
                            instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc,
                                                                           Context.ReturnValueVariable);
                        }
                        instructionWriter.EmitBranchingInstruction(OpCodeNumber.Leave, Context.LeaveBranchTarget);

                        instructionWriter.DetachInstructionSequence();
                        return;
                    }


                    // Without flow control, the exception is always rethrown after the handler.
                    instructionWriter.EmitInstruction(OpCodeNumber.Rethrow);
                    instructionWriter.DetachInstructionSequence();
                }

                /// <summary>
                /// Adds to an existing args object the parts the current handler needs but the code
                /// that built it skipped, as recorded in precedingOptimizations. A part is set only
                /// when requiredOptimizations lacks its ignore flag and precedingOptimizations has
                /// it. Example: preceding has IgnoreGetInstance, required does not and the method
                /// is an instance method, so args.Instance is assigned.
                /// </summary>
                private void EmitCompleteEventArgs(MethodExecutionAdviceOptimizations precedingOptimizations,
                                                   MethodExecutionAdviceOptimizations requiredOptimizations,
                                                   LocalVariableSymbol ourEventArgsVariable,
                                                   ArgumentsWriter argumentsWriter, InstructionWriter instructionWriter,
                                                   MethodMappingWriter ourMethodMappingWriter)
                {
                   


                    if ((requiredOptimizations & MethodExecutionAdviceOptimizations.IgnoreGetInstance) == 0 &&
                        (precedingOptimizations & MethodExecutionAdviceOptimizations.IgnoreGetInstance) != 0 &&
                        !Context.MethodMapping.MethodMappingInformation.IsStatic)
                    {
                        // Emit MethodExecutionArgs.Instance = instance;
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, ourEventArgsVariable);
                        ourMethodMappingWriter.EmitLoadInstance(false, instructionWriter);
                        instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, parent.assets.SetInstanceMethod);
                    }



                    if ((requiredOptimizations & MethodExecutionAdviceOptimizations.IgnoreGetArguments) == 0 &&
                        (precedingOptimizations & MethodExecutionAdviceOptimizations.IgnoreGetArguments) != 0)
                    {
                        // Emit MethodExecutionArgs.Arguments = arguments;

                        // Ensure that the structure has been constructed.
                        if (argumentsWriter.HasLoadArgumentsAction)
                        {
                            // The loaded value is discarded with pop; only the effect of the load
                            // is needed before the object is assigned.
                            argumentsWriter.EmitLoadArguments(instructionWriter);
                            instructionWriter.EmitInstruction(OpCodeNumber.Pop);
                        }
                        else
                            argumentsWriter.EmitCreateArguments(ourMethodMappingWriter, instructionWriter);

                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, ourEventArgsVariable);
                        argumentsWriter.EmitLoadArguments(instructionWriter);
                        instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, parent.assets.SetArgumentsMethod);
                    }


                    // Sets args.Method from the mapping's MethodBase context item. The lambda
                    // gives the mapping writer a way to load the target's reflection object
                    // through the args builder.
                    if ((requiredOptimizations & MethodExecutionAdviceOptimizations.IgnoreGetMethod) == 0 &&
                        (precedingOptimizations & MethodExecutionAdviceOptimizations.IgnoreGetMethod) != 0)
                    {
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, ourEventArgsVariable);
                        ourMethodMappingWriter.EmitLoadContextItem(MethodMappingContextItem.MethodBase,
                                                                   instructionWriter.MethodBody.Module.Cache.GetType(typeof(MethodBase)), instructionWriter,
                                                                   writer =>
                                                                       parent.adviceArgsBuilder.EmitLoadReflectionObject(
                                                                           parentInstance.AspectWeaverInstance,
                                                                           (MetadataDeclaration) targetMethod, targetMethod.DeclaringType, instructionWriter));
                        instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, parent.assets.SetMethodMethod);
                    }
                }

                /// <summary>
                /// Exit and success both delegate to WeaveOnExitOrSuccess, each with its handler
                /// instantiated for the aspect type and its own flags.
                /// </summary>
                protected override void ImplementOnExit( InstructionBlock block, InstructionWriter writer )
                {
                    WeaveOnExitOrSuccess(block, parent.onExitMethodImpl.GetInstance(parentInstance.AspectWeaverInstance.AspectType), parent.onExitMethodOptimizations,
                                         writer);                    
                }


                protected override void ImplementOnSuccess( InstructionBlock block, InstructionWriter writer )
                {
                    WeaveOnExitOrSuccess(block, parent.onSuccessMethodImpl.GetInstance(parentInstance.AspectWeaverInstance.AspectType), parent.onSuccessMethodOptimizations,
                                         writer);
                }


                /// <summary>
                /// Emits one exit or success block at the start of the given block. It does not
                /// complete the args object, because the entry block's combined flags already
                /// include those of exit and success, and hasOnEntry forces an entry block when
                /// either needs event args.
                /// </summary>
                private void WeaveOnExitOrSuccess(InstructionBlock block, IMethod onExitOrSuccessMethod, 
                    MethodExecutionAdviceOptimizations optimizations, InstructionWriter instructionWriter)
                {
                    MethodMappingWriter cloneEntryMethodMappingWriter = entryMethodMappingWriter.Clone();

                    LocalVariableSymbol onBoundaryCombinedVariable = this.aspectArgsVariable;

                    MethodBodyDeclaration body = block.MethodBody;
                    InstructionSequence replaceSequence = body.CreateInstructionSequence();
                    block.AddInstructionSequence(replaceSequence,
                                                 NodePosition.Before, null);
                    instructionWriter.AttachInstructionSequence(replaceSequence);
                    instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);


                    ArgumentsWriter cloneEntryArgumentsWriter = entryArgumentsWriter.Clone();


                    // A new args object is built only if no entry local exists and this handler
                    // reads event args.
                    if (onBoundaryCombinedVariable == null && (optimizations & MethodExecutionAdviceOptimizations.IgnoreEventArgs) == 0)
                    {
                        parent.adviceArgsBuilder.EmitStoreMethodExecutionAdviceArgsIntoLocal(parentInstance.AspectWeaverInstance,
                             Context.TargetElement as MethodDefDeclaration, cloneEntryMethodMappingWriter, null, cloneEntryArgumentsWriter, instructionWriter,
                                                                      optimizations,
                                                                      parentInstance.AspectWeaverInstance.GetRuntimeReflectionObjectField(
                                                                          ReflectionObjectBuilder.MethodBase,
                                                                          Context.OriginalTargetElement), Context.InstructionBlock, out onBoundaryCombinedVariable);
                    }
                    if (hasByRefParameter &&
                        (optimizations &
                         MethodExecutionAdviceOptimizations.IgnoreGetArguments) == 0)
                        EmitLoadByRefArguments(cloneEntryArgumentsWriter, cloneEntryMethodMappingWriter, instructionWriter);

                    ITypeSignature returnType = methodMapping.MethodSignature.ReturnType;

                    // Skipped for void methods and when the handler ignores reading the return
                    // value.
                    if ((optimizations &
                         MethodExecutionAdviceOptimizations.IgnoreGetReturnValue) == 0 &&
                        !returnType.Is(IntrinsicType.Void))
                    {
                        // Store the return value into MethodExecutionArgs.ReturnValue.
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, onBoundaryCombinedVariable);
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, Context.ReturnValueVariable);
                        instructionWriter.EmitConvertToObject(returnType);
                        instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, parent.assets.SetReturnValueMethod);
                    }

                    // Loads the aspect instance as receiver only for an instance handler.
                    if (!onExitOrSuccessMethod.IsStatic)
                        parentInstance.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(instructionWriter,
                                                                                      cloneEntryMethodMappingWriter);
                    if (onBoundaryCombinedVariable != null)
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, onBoundaryCombinedVariable);
                    else
                        instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);
                    EmitCallHandler(onExitOrSuccessMethod, instructionWriter);

                    // After the handler, ref and out parameters are written from the arguments,
                    // unless the handler ignores setting them.
                    if (hasByRefParameter &&
                        (optimizations &
                         MethodExecutionAdviceOptimizations.IgnoreSetArguments) == 0)
                        cloneEntryArgumentsWriter.EmitStoreByRefArguments(cloneEntryMethodMappingWriter,
                                                                          instructionWriter);

                    // Unless the handler ignores setting it, args.ReturnValue is read back,
                    // converted to the return type and stored into the return variable, so a value
                    // the handler changed is the one returned.
                    if ((optimizations &
                         MethodExecutionAdviceOptimizations.IgnoreSetReturnValue) == 0 &&
                        !returnType.Is(IntrinsicType.Void))
                    {
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, onBoundaryCombinedVariable);
                        instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, parent.assets.GetReturnValueMethod);
                        instructionWriter.EmitConvertFromObject(returnType);
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc,
                                                                       Context.ReturnValueVariable);
                    }


                    instructionWriter.DetachInstructionSequence();

                }
         
            }
            #endregion

        }

        #region Nested type: OnMethodBoundaryMethodMapping

        /// <summary>
        /// Method mapping installed on the redirection after the entry block. Every property and
        /// writer operation delegates to the wrapped mapping, except loading the MethodBase context
        /// item, which is read from the args local.
        /// </summary>
        private class OnMethodBoundaryMethodMapping : MethodMapping
        {
            private readonly MethodMapping underlying;
            private readonly LocalVariableSymbol aspectArgsVariable;
            private readonly Assets assets;

            public OnMethodBoundaryMethodMapping(MethodMapping underlying,
                                                 LocalVariableSymbol aspectArgsVariable,
                                                 Assets assets)
                : base( underlying.Task, underlying.MethodMappingInformation)
            {
                this.underlying = underlying;
                this.assets = assets;
                this.aspectArgsVariable = aspectArgsVariable;              
            }


            /// <summary>
            /// Each writer wraps a fresh writer of the underlying mapping.
            /// </summary>
            public override MethodMappingWriter CreateWriter()
            {
                return new Writer( this);
            }


            public override GenericMap GenericMap
            {
                get { return underlying.GenericMap; }
            }


            public override IMethodSignature MethodSignature
            {
                get { return underlying.MethodSignature; }
            }


            public override ITypeSignature InstanceType
            {
                get { return underlying.InstanceType; }
            }


            public override bool IsValueType
            {
                get { return underlying.IsValueType; }
            }


            public override ITypeSignature InstanceValueType
            {
                get { return underlying.InstanceValueType; }
            }

            #region Nested type: Writer

            private class Writer : MethodMappingWriter
            {
                private readonly MethodMappingWriter underlying;
                private readonly OnMethodBoundaryMethodMapping parent;

                public Writer( OnMethodBoundaryMethodMapping parent) : base(parent)
                {
                    this.parent = parent;
                    this.underlying = parent.underlying.CreateWriter();
                }

                public override void EmitLoadInstance( bool cast, InstructionWriter instructionWriter )
                {
                    underlying.EmitLoadInstance(cast, instructionWriter);
                }

                public override void EmitLoadArgument( int index, InstructionWriter instructionWriter )
                {
                    underlying.EmitLoadArgument(index, instructionWriter);
                }

                public override void EmitStoreByRefArgument(int index, Action<InstructionWriter> getValueAction, InstructionWriter instructionWriter)
                {
                    underlying.EmitStoreByRefArgument(index, getValueAction, instructionWriter);
                }

                public override void EmitStoreInstance(bool cast, InstructionWriter writer, Action<InstructionWriter> loadValueAction)
                {
                    underlying.EmitStoreInstance(cast, writer, loadValueAction);
                }


                /// <summary>
                /// Supports only the MethodBase item and needs an args local; any other item, or a
                /// null local, throws. It emits args.Method onto the stack, reports it as never
                /// null and sets local to null, so no local holds the value.
                /// </summary>
                public override void EmitStoreContextItemIntoLocal(MethodMappingContextItem methodMappingContextItem,
                                                                   InstructionWriter instructionWriter, ref LocalVariableSymbol local,
                                                                   out bool mayBeNull)
                {
                    if (methodMappingContextItem != MethodMappingContextItem.MethodBase)
                        throw new ArgumentOutOfRangeException("methodMappingContextItem");
                    if (parent.aspectArgsVariable == null)
                        throw new InvalidOperationException();

                    instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, parent.aspectArgsVariable);
                    instructionWriter.EmitInstructionMethod(OpCodeNumber.Call,
                                                            parent.assets.GetMethodMethod);
                    mayBeNull = false;
                    local = null;
                }

            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Reflection bindings.
        /// </summary>
        private class Assets
        {
            public readonly IMethod GetFlowBehaviorMethod;
            public readonly IMethod GetInstanceMethod;
            public readonly IMethod GetReturnValueMethod;
            public readonly IMethod SetExceptionMethod;
            public readonly IMethod SetReturnValueMethod;
            public readonly IMethod SetInstanceMethod;
            public readonly IMethod SetArgumentsMethod;
            public readonly ITypeSignature ExceptionType;
            public readonly IMethod SetMethodMethod;
            public readonly IMethod GetMethodMethod;          
            

            /// <summary>
            /// Looks up property accessors by their get_ and set_ names. The Instance accessors
            /// come from AdviceArgs and the rest from MethodExecutionArgs. ExceptionType is the
            /// default catch type for instances created without one.
            /// </summary>
            public Assets(ModuleDeclaration module)
            {
                IType methodExecutionArgsType = (IType)module.FindType(typeof(MethodExecutionArgs));
                IType methodBoundaryAspectType = (IType)module.FindType(typeof(AdviceArgs));

                SetExceptionMethod = module.FindMethod(methodExecutionArgsType, "set_Exception");
                SetMethodMethod = module.FindMethod(methodExecutionArgsType, "set_Method");
                GetMethodMethod = module.FindMethod(methodExecutionArgsType, "get_Method");
                SetReturnValueMethod = module.FindMethod(methodExecutionArgsType, "set_ReturnValue");
                GetReturnValueMethod = module.FindMethod(methodExecutionArgsType, "get_ReturnValue");
                GetFlowBehaviorMethod = module.FindMethod( methodExecutionArgsType, "get_FlowBehavior" );
                
                GetInstanceMethod = module.FindMethod( methodBoundaryAspectType, "get_Instance" );
                SetInstanceMethod = module.FindMethod( methodBoundaryAspectType, "set_Instance" );
                SetArgumentsMethod = module.FindMethod( methodExecutionArgsType, "set_Arguments" );
                ExceptionType = module.FindType(typeof(Exception));
                
            }

        }

        /// <summary>
        /// Passed between boundary transformations on one method through the pipeline state. It
        /// holds the method it was recorded for, the args and Arguments locals, the optimizations
        /// the args object was built with, and whether any transformation so far uses the method
        /// execution tag.
        /// </summary>
        private class SharedState
        {
            /// <summary>
            /// Compared with the current body's method; state recorded for another method is
            /// ignored.
            /// </summary>
            public MethodDefDeclaration Method;
            public LocalVariableSymbol AspectArgsVariable;
            /// <summary>
            /// Parts of the args object that the recording transformation left out; later ones use
            /// this to add only what they need.
            /// </summary>
            public MethodExecutionAdviceOptimizations Optimizations;
            public LocalVariableSymbol ArgsVariable;
            public bool UsesMethodExecutionTag;
        }

    }
}
