/*
 * Weaves method-execution advices (entry, success, exit, exception, resume and yield) into a
 * method body through the SDK's method-body wrapping framework. MethodExecutionTransformation
 * holds the advice slots and derives weaving effects from their optimization masks. GetInstance
 * creates a WrappingTransformationInstance, and its GetAdvices builds a WrappingAdvices that emits
 * the IL for each advice kind. WrappingAdvices keeps one args local (aspectArgsStorage) that later
 * advice code reuses: ImplementOnEntryAdvice creates it or takes it from the PipelineState left by
 * an earlier MethodExecutionTransformation on the same body. It then publishes its own
 * PipelineState and installs an AdviceMethodMapping, so code woven inside reads MethodBase from
 * the args object; ExecutionAdviceAssets resolves the args accessors that all emitted calls use.
 */
using System;
using System.Text;
using PostSharp;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.MethodBodyWrapping;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.WeavingSymbols;

/// <summary>
/// Transformation that wraps one method body with a set of advices. The constants below are bits of
/// an advice's GetOptimizations() mask: where a bit is clear, the weaver emits the matching read or
/// write on the args object, and where it is set, that access is skipped.
/// </summary>
internal sealed class MethodExecutionTransformation : PostSharp.Sdk.AspectWeaver.Transformations.MethodBodyTransformation
{
    private const long IgnoreGetMethod = 1;
    private const long IgnoreSetFlowBehavior = 2;
    private const long IgnoreGetArguments = 4;
    private const long IgnoreSetArguments = 8;
    private const long IgnoreGetInstance = 16;
    private const long IgnoreSetInstance = 32;
    private const long IgnoreGetException = 64;
    private const long IgnoreSetReturnValue = 256;
    /// <summary>
    /// Covers bit 256 (IgnoreSetReturnValue) and bit 128. Storing the return value into the args is
    /// skipped only when both bits are set, so a mask holding only 256 still stores it, because 256
    /// != 384.
    /// </summary>
    private const long IgnoreReturnValue = 384;
    /// <summary>
    /// When this bit is set, the advice needs no args object, and the builders don't create a local
    /// for it.
    /// </summary>
    private const long IgnoreEventArgs = 1024;
    /// <summary>
    /// Used only by the rewriteByRefArguments test in the constructor.
    /// </summary>
    private const long RewriteArgumentsMask = 4608;
    /// <summary>
    /// The two yield-value bits are read only on the iterator yield path.
    /// </summary>
    private const long IgnoreGetYieldValue = 8192;
    private const long IgnoreSetYieldValue = 16384;
    private const long IgnoreDeclarationIdentifier = 32768;

    /// <summary>
    /// Compared against StateMachineInfo.Kind. The first two kinds select the iterator yield-value
    /// handling, and the third selects the async awaiter handling.
    /// </summary>
    private const StateMachineKind IteratorKind = (StateMachineKind) 1;
    private const StateMachineKind EnumeratorKind = (StateMachineKind) 2;
    private const StateMachineKind AsyncMethodKind = (StateMachineKind) 3;
    /// <summary>
    /// Severity used when reporting LA0154, which is written when an async advice binds a
    /// FlowBehavior parameter without an Awaiter parameter.
    /// </summary>
    private const SeverityType ErrorSeverity = (SeverityType) 5;

    /// <summary>
    /// Slots woven as follows: Primary is OnEntry, Secondary is OnSuccess, Tertiary is OnException,
    /// Quaternary is OnExit, Quinary is OnYield and Senary is OnResume. Group supplies the
    /// parameter state loader.
    /// </summary>
    private AdviceSlots advices;
    /// <summary>
    /// Comes from the module cache, so transformations of the same module share one set of resolved
    /// accessors.
    /// </summary>
    private readonly ExecutionAdviceAssets assets;
    private readonly MethodExecutionAdviceArgsBuilder methodExecutionAdviceArgsBuilder;
    /// <summary>
    /// True when, for each bit of RewriteArgumentsMask, at least one main advice needs that part.
    /// When both this flag and a cached state's requiresRewrite are true, the cached args local is
    /// not reused.
    /// </summary>
    private readonly bool rewriteByRefArguments;

    /// <summary>
    /// Appends the slot's advice method name when the slot has one. A ", " separator goes before
    /// every name except the first, and hasPrevious carries that state from one call to the next.
    /// </summary>
    private static void AddAdviceName(StringBuilder builder, ref AdviceTarget advice, ref bool hasPrevious)
    {
        if (advice.HasMethod())
        {
            if (hasPrevious)
                builder.Append(", ");
            else
                hasPrevious = true;

            builder.Append(advice.GetMethod().Method.Name);
        }
    }

    /// <summary>
    /// Copies the advice slots, creates the args builder, resolves the shared assets, and derives
    /// Effects and rewriteByRefArguments from the four main advice masks.
    /// </summary>
    public MethodExecutionTransformation(AspectWeaver parent, ref AdviceSlots advices)
        : base(parent)
    {
        this.advices = advices;
        this.methodExecutionAdviceArgsBuilder = new MethodExecutionAdviceArgsBuilder(this.AspectWeaverTask);

        var module = this.AspectInfrastructureTask.Project.Module;
        this.assets = module.Cache.GetItem(() => new ExecutionAdviceAssets(module));

        // Every instance declares the Custom effect; ChangeControlFlow is added conditionally
        // below.
        this.Effects.Add("Custom");

        // The masks are ORed, so ChangeControlFlow is declared only if none of the four advices
        // sets IgnoreSetFlowBehavior. A single advice with bit 2 set is enough to drop the effect.
        if (((this.advices.Primary.GetOptimizations() | this.advices.Tertiary.GetOptimizations() |
              this.advices.Secondary.GetOptimizations() | this.advices.Quaternary.GetOptimizations()) & IgnoreSetFlowBehavior) == 0)
        {
            this.Effects.Add("ChangeControlFlow");
        }

        // Complementing each mask turns "needs" into set bits, so after the OR a bit is set when
        // any advice needs it; the equality requires this for both bits of the mask. Example: if
        // Primary clears both bits and the others set them, the result is true. If all four set
        // one of the bits, it is false.
        this.rewriteByRefArguments = ((~this.advices.Primary.GetOptimizations() | ~this.advices.Tertiary.GetOptimizations() | ~this.advices.Quaternary.GetOptimizations() | ~this.advices.Secondary.GetOptimizations()) & RewriteArgumentsMask) == RewriteArgumentsMask;
    }

    /// <summary>
    /// Builds the label from the Primary, Secondary, Tertiary and Quaternary slots in that order
    /// and skips empty slots. Entry and exit methods named A and B give "Wrapped by advice(s) A,
    /// B". Yield and resume advices are not listed.
    /// </summary>
    public override string GetDisplayName( MethodSemantics payload )
    {
        var builder = new StringBuilder();
        builder.Append( "Wrapped by advice(s) " );
        bool hasPrevious = false;

        AddAdviceName( builder, ref this.advices.Primary, ref hasPrevious );
        AddAdviceName( builder, ref this.advices.Secondary, ref hasPrevious );
        AddAdviceName( builder, ref this.advices.Tertiary, ref hasPrevious );
        AddAdviceName( builder, ref this.advices.Quaternary, ref hasPrevious );

        return builder.ToString();
    }


    /// <summary>
    /// Overload for plain methods: no state-machine application, the aspect instance's own weaving
    /// symbol attributes, and no public state machine method.
    /// </summary>
    public AspectWeaverTransformationInstance GetInstance(AspectWeaverInstance aspectWeaverInstance,
        ITypeSignature exceptionType)
    {
        return this.GetInstance(aspectWeaverInstance, exceptionType, false,
            aspectWeaverInstance.GetWeavingSymbolAttributes(), null);
    }

    /// <summary>
    /// Passing null as exceptionType makes the instance use the Exception type from the module
    /// assets.
    /// </summary>
    public AspectWeaverTransformationInstance GetInstance(AspectWeaverInstance aspectWeaverInstance,
        ITypeSignature exceptionType, bool applyToStateMachine, SymJoinPointAttributes symJoinPointAttributes, MethodDefDeclaration publicStateMachineMethod)
    {
        return
            new WrappingTransformationInstance(this, aspectWeaverInstance,
                exceptionType, applyToStateMachine, symJoinPointAttributes, publicStateMachineMethod);
    }

    /// <summary>
    /// One application of this transformation to a method. It hands the wrapping framework a
    /// WrappingAdvices for each body and reports whether an advice needs awaiter code.
    /// </summary>
    private sealed class WrappingTransformationInstance :
        MethodBodyWrappingTransformationInstance,
        IStateMachineTransformationInstance
    {
        private readonly ITypeSignature exceptionType;
        private readonly MethodExecutionTransformation parent;
        private readonly MethodDefDeclaration publicStateMachineMethod;

        public WrappingTransformationInstance(MethodExecutionTransformation parent,
            AspectWeaverInstance aspectWeaverInstance, ITypeSignature exceptionType,
            bool applyToStateMachine, SymJoinPointAttributes symJoinPointAttributes, MethodDefDeclaration publicStateMachineMethod)
            : base(parent, aspectWeaverInstance, symJoinPointAttributes)
        {
            // Falls back to the Exception type resolved in ExecutionAdviceAssets.
            this.exceptionType = exceptionType ?? parent.assets.ExceptionType;
            this.parent = parent;
            this.publicStateMachineMethod = publicStateMachineMethod;
            this.ApplyToStateMachine = applyToStateMachine;
        }

        /// <summary>
        /// Picks the declaration the advices are bound to, then instantiates it with the body's
        /// generic map.
        /// </summary>
        protected override IMethodBodyWrappingAdvices GetAdvices( MethodBodyTransformationContext context )
        {
            MethodDefDeclaration advisedMethod = (MethodDefDeclaration)context.OriginalTargetElement;

            MethodDefDeclaration targetDeclaration = advisedMethod;

            StateMachineInfo stateMachineInfo;
            // For state machines, the compiler adapter service (requested with the required flag)
            // gives the StateMachineInfo. Advices then bind to the state machine's public method
            // rather than to the method whose body is woven.
            if ( this.ApplyToStateMachine )
            {
                ICompilerAdapterService stateMachineInfoService = AspectWeaver.AspectInfrastructureTask.Project.GetService<ICompilerAdapterService>(true);
                stateMachineInfo = stateMachineInfoService.GetStateMachineInfo( targetDeclaration );
                if (advisedMethod != null)
                {
                    targetDeclaration = stateMachineInfo.PublicMethod;
                }
            }
            else
            {
                stateMachineInfo = null;
            }

            return new WrappingAdvices( this, context, targetDeclaration.GetGenericInstance(context.MethodMapping.GenericMap), stateMachineInfo );
        }

        /// <summary>
        /// True when the entry (Primary) or resume (Senary) advice has a parameter bound with
        /// AwaiterAttribute. Those are the two places that emit awaiter suspension code.
        /// </summary>
        public bool RequiresCustomAwaiter
        {
            get
            {
                return this.parent.advices.Primary.GetAdviceInfo() != null && this.parent.advices.Primary.GetAdviceInfo().GetFirstParameter( typeof( AwaiterAttribute ) ) != null ||
                       this.parent.advices.Senary.GetAdviceInfo() != null && this.parent.advices.Senary.GetAdviceInfo().GetFirstParameter( typeof( AwaiterAttribute ) ) != null;
            }
        }

        /// <summary>
        /// Emits the IL for every advice kind on one method body. Its mutable fields
        /// (aspectArgsStorage, optimizations, cachedItem, exceptionVariable) are filled in as the
        /// framework calls the Implement methods, so earlier calls decide what later ones reuse.
        /// </summary>
        internal class WrappingAdvices : IStateMachineWrappingAdvices
        {
            private readonly MethodExecutionTransformation parent;
            private readonly WrappingTransformationInstance transformationInstance;

            /// <summary>
            /// Storage of a local variable holding the advice arguments.
            /// </summary>
            private ILocalStorage aspectArgsStorage;

            /// <summary>
            /// Local holding the caught exception. It is defined again each time
            /// ImplementOnExceptionAdvice runs.
            /// </summary>
            private LocalVariableSymbol exceptionVariable;
            private readonly bool hasByRefParameter;
            private readonly bool isInstanceValueType;
            private readonly MethodMapping methodMapping;
            /// <summary>
            /// Template writer for the Arguments object. Each advice works on a clone, and the
            /// constructor may point it at a cached local.
            /// </summary>
            private readonly ArgumentsWriter uncachedArgumentsWriter;
            /// <summary>
            /// Writer over the body's own mapping. Most advices clone it, while OnEntry uses it
            /// directly.
            /// </summary>
            private readonly MethodMappingWriter originalMethodMappingWriter;
            /// <summary>
            /// Mask the current args local was built with: the intersection of the advice masks
            /// after OnEntry, or a copy from cachedItem.
            /// </summary>
            private MethodExecutionAdviceOptimizations optimizations;
            /// <summary>
            /// State published by an earlier transformation on this body, later replaced by the
            /// state OnEntry publishes.
            /// </summary>
            private PipelineState cachedItem;
            private readonly IMethod targetMethod;
            private readonly StateMachineInfo stateMachineInfo;
            /// <summary>
            /// Null when the advice slots have no Group. EmitParameterBindings and the
            /// flow-behavior code read from it.
            /// </summary>
            private AdviceParameterStateLoader parameterStateLoader;
            private ITypeSignature[] exceptionAdviceTypes;
            private bool hasOnExitAdvice;
            private bool hasOnSuccessAdvice;
            private bool hasOnEntryAdvice;
            private bool hasOnResumeAdvice;
            private bool hasOnYieldAdvice;

            #region Constructors

            public WrappingAdvices(
              WrappingTransformationInstance parent,
              MethodBodyTransformationContext context,
              IMethod targetMethod, 
              StateMachineInfo stateMachineInfo)
            {
                this.parent = parent.parent;
                this.transformationInstance = parent;
                this.targetMethod = targetMethod;
                this.stateMachineInfo = stateMachineInfo;

                this.methodMapping = context.MethodMapping;

                this.uncachedArgumentsWriter = ArgumentsWriter.GetArgumentsWriter(this.methodMapping, 0, 0);

                this.originalMethodMappingWriter = this.methodMapping.CreateWriter();

                // Read once here so each Implement method can decide whether by-ref write-back
                // code is needed.
                this.hasByRefParameter = this.methodMapping.MethodMappingInformation.HasByRefParameter;

                // Static methods leave isInstanceValueType false, so the instance write-back after
                // OnEntry never runs for them.
                if (!this.methodMapping.MethodMappingInformation.IsStatic)
                {
                    this.isInstanceValueType =
                        (bool) this.methodMapping.InstanceType.BelongsToClassification(TypeClassifications.ValueType);
                }

                AdviceGroup adviceGroup = this.parent.advices.Group;

                if (adviceGroup != null)
                {
                    this.parameterStateLoader = adviceGroup.CaptureState();
                }

                // Entry code is needed when Primary has a method or when OnSuccess or OnExit needs
                // the args object. The AND keeps IgnoreEventArgs only if both masks set it:
                // Quaternary 1024 and Secondary 0 give 0 != 1024, so the flag is true.
                this.HasOnEntryAdvice = this.parent.advices.Primary.HasMethod() || (this.parent.advices.Quaternary.GetOptimizations() & this.parent.advices.Secondary.GetOptimizations() & IgnoreEventArgs) != IgnoreEventArgs;
                this.HasOnSuccessAdvice = this.parent.advices.Secondary.HasMethod();
                this.HasOnExitAdvice = this.parent.advices.Quaternary.HasMethod();
                this.HasOnResumeAdvice = this.parent.advices.Senary.HasMethod();
                this.HasOnYieldAdvice = this.parent.advices.Quinary.HasMethod();


                // The handler type list is filled when there is an OnException method, or when
                // OnExit exists and reads the exception; the list then holds the single type
                // transformationInstance.exceptionType. Otherwise ExceptionAdviceTypes stays null.
                if ( this.parent.advices.Tertiary.HasMethod() || (this.HasOnExitAdvice && (this.parent.advices.Quaternary.GetOptimizations() & IgnoreGetException) == 0))
                {
                    this.exceptionAdviceTypes = new[] { this.transformationInstance.exceptionType };
                }

                this.cachedItem = (PipelineState)context.GetPipelineStateItem(typeof(MethodExecutionTransformation));
                // Cached state is used only when it was published for this same method body; state
                // from another method is ignored.
                if (this.cachedItem != null && this.cachedItem.targetMethod == context.InstructionBlock.MethodBody.Method)
                {
                    // If both the cached requiresRewrite and this transformation's
                    // rewriteByRefArguments are true, the cached args local is dropped and a new
                    // one gets built. If either is false, it is reused.
                    if (!this.cachedItem.requiresRewrite || !this.parent.rewriteByRefArguments)
                        this.aspectArgsStorage = this.cachedItem.argsStorage;

                    // Points argument loads at the cached local, so the values are not gathered
                    // again.
                    if (this.cachedItem.cacheStorage != null)
                        this.uncachedArgumentsWriter.SetLoadArgumentsFromVariable(this.cachedItem.cacheStorage);

                    // Kept as the stale mask that CleanUpStaleArgs compares against the current
                    // advice's mask.
                    this.optimizations = this.cachedItem.optimizations;
                }
            }

            #endregion

            #region Custom Methods

            /// <summary>
            /// Null when no exception handler is needed; otherwise holds one type.
            /// </summary>
            public ITypeSignature[] ExceptionAdviceTypes
            {
                get { return this.exceptionAdviceTypes; }
            }

            /// <summary>
            /// Each Has* value is fixed in the constructor from the advice slots.
            /// </summary>
            public bool HasOnExitAdvice
            {
                get { return this.hasOnExitAdvice; }
                private set { this.hasOnExitAdvice = value; }
            }

            public bool HasOnSuccessAdvice
            {
                get { return this.hasOnSuccessAdvice; }
                private set { this.hasOnSuccessAdvice = value; }
            }

            public bool HasOnEntryAdvice
            {
                get { return this.hasOnEntryAdvice; }
                private set { this.hasOnEntryAdvice = value; }
            }

            public bool HasOnResumeAdvice
            {
                get { return this.hasOnResumeAdvice; }
                private set { this.hasOnResumeAdvice = value; }
            }

            public bool HasOnYieldAdvice
            {
                get { return this.hasOnYieldAdvice; }
                private set { this.hasOnYieldAdvice = value; }
            }

            /// <summary>
            /// Emits the call to the advice itself. Callers push the aspect instance, legacy args
            /// and bound parameters first. The advice method is created for this aspect instance
            /// and the target's definition, translated into the current module, and called with the
            /// opcode matching the advice method. A null advice method emits nothing.
            /// </summary>
            void EmitLoadAdvice(ref AdviceTarget advice, InstructionWriter instructionWriter)
            {
                IMethod adviceMethod = advice.CreateAdviceMethod(this.transformationInstance.AspectWeaverInstance, this.targetMethod.GetMethodDefinition(), this.methodMapping, null);
                if (adviceMethod == null)
                    return;

                instructionWriter.EmitInstructionMethod(MethodExtensions.GetCallOpCode(advice.GetMethod().Method), adviceMethod.TranslateMethod(this.parent.AspectInfrastructureTask.Project.Module));
            }

            /// <summary>
            /// Runs the arguments writer's store step only for parameters whose type is a managed
            /// pointer (ref or out) and skips all others. Callers run it before an advice call when
            /// that advice reads Arguments.
            /// </summary>
            void EmitByRefArgumentsWriteBack(ArgumentsWriter argumentsWriter, MethodMappingWriter tempMethodMappingWriter,
                InstructionWriter instructionWriter)
            {
                for (int i = 0; i < this.methodMapping.MethodSignature.ParameterCount; i++)
                {
                    ITypeSignature parameterType = this.methodMapping.MethodSignature.GetParameterType(i);
                    if ((bool)parameterType.BelongsToClassification(TypeClassifications.ManagedPointer))
                    {
                        argumentsWriter.EmitStoreByRefArgument(i, tempMethodMappingWriter, instructionWriter);
                    }
                }
            }

            /// <summary>
            /// Patches a reused args local built under staleOptimizations so it serves an advice
            /// with goodOptimizations. Each of Instance, Arguments, declaration identifier and
            /// Method is set only if the good mask needs it (bit clear) and the stale mask skipped
            /// it (bit set). Example: stale 16 with good 0 emits the Instance store; stale 0 emits
            /// nothing for it.
            /// </summary>
            private void CleanUpStaleArgs(MethodExecutionAdviceOptimizations staleOptimizations, MethodExecutionAdviceOptimizations goodOptimizations, ILocalStorage aspectArgsStorage, ArgumentsWriter argumentsWriter, InstructionWriter instructionWriter, MethodMappingWriter cleanupMethodMappingWriter, MethodBodyWrappingAdviseContext adviseContext)
            {
                // Static methods have no instance, so this part never applies to them.
                if (((long) goodOptimizations & IgnoreGetInstance) == 0 && ((long) staleOptimizations & IgnoreGetInstance) != 0 &&
                    !adviseContext.Context.MethodMapping.MethodMappingInformation.IsStatic)
                {
                    aspectArgsStorage.EmitLoad(instructionWriter);
                    cleanupMethodMappingWriter.EmitLoadInstance(false, instructionWriter);
                    instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.parent.assets.SetInstanceMethod);
                }

                if (((long) goodOptimizations & IgnoreGetArguments) == 0 && ((long) staleOptimizations & IgnoreGetArguments) != 0)
                {
                    // Creates the Arguments object first unless the writer already has a load
                    // action, such as a cached local.
                    if (!argumentsWriter.HasLoadArgumentsAction)
                    {
                        argumentsWriter.EmitCreateArguments(cleanupMethodMappingWriter, instructionWriter);
                    }

                    aspectArgsStorage.EmitLoad(instructionWriter);
                    argumentsWriter.EmitLoadArguments(instructionWriter);
                    instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.parent.assets.SetArgumentsMethod);
                }

                if (((long) goodOptimizations & IgnoreDeclarationIdentifier) == 0 && ((long) staleOptimizations & IgnoreDeclarationIdentifier) != 0)
                {
                    this.parent.methodExecutionAdviceArgsBuilder.EmitSetDeclarationIdentifier(instructionWriter, aspectArgsStorage, this.targetMethod.GetMethodDefinition());
                }

                if (((long) goodOptimizations & IgnoreGetMethod) == 0 && ((long) staleOptimizations & IgnoreGetMethod) != 0)
                {
                    aspectArgsStorage.EmitLoad(instructionWriter);
                    // Loads the method's MethodBase through the mapping's context item. The
                    // delegate emits the reflection-object load for the target method.
                    cleanupMethodMappingWriter.EmitLoadContextItem(MethodMappingContextItem.MethodBase,
                        instructionWriter.MethodBody.Module.Cache.GetType(typeof(System.Reflection.MethodBase)),
                        instructionWriter,
                        delegate( InstructionWriter writer )
                        {
                                this.parent.methodExecutionAdviceArgsBuilder.EmitLoadReflectionObject(
                                    this.transformationInstance.AspectWeaverInstance,
                                    (MetadataDeclaration) this.targetMethod,
                                    ((IMember) this.targetMethod).DeclaringType,
                                    instructionWriter);
                        }
                        );
                    instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.parent.assets.SetMethodMethod);
                }

            }

            /// <summary>
            /// Shared body of OnExit and OnSuccess. In a new sequence it makes sure an args local
            /// exists, copies by-ref arguments and the return value into it, calls the advice, then
            /// copies by-ref arguments and the return value back. A local created here lives only
            /// in tempAspectArgsStorage and is not stored on this object.
            /// </summary>
            void ImplementAdviceBase(MethodBodyWrappingAdviseContext adviseContext, ref AdviceTarget advice)
            {
                InstructionBlock vBlock = adviseContext.InstructionBlock;
                InstructionWriter vWriter = adviseContext.InstructionWriter;
                MethodMappingWriter tempMethodMappingWriter = this.originalMethodMappingWriter.Clone();
                ILocalStorage tempAspectArgsStorage = this.aspectArgsStorage;

                MethodBodyDeclaration methodBodyDeclaration = vBlock.MethodBody;
                InstructionSequence instructionSequenceNop = methodBodyDeclaration.CreateInstructionSequence();
                // The new sequence is inserted with NodePosition.Before and a null reference. The
                // hidden sequence point keeps debuggers from stopping on woven code.
                vBlock.AddInstructionSequence(instructionSequenceNop, NodePosition.Before, null);
                vWriter.AttachInstructionSequence(instructionSequenceNop);
                vWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                ArgumentsWriter tempArgumentsWriter = this.uncachedArgumentsWriter.Clone();

                MethodExecutionAdviceOptimizations tempOptimizations = (MethodExecutionAdviceOptimizations)
                                                                           advice.GetOptimizations();

                // Write out the args, if one doesn't exist yet.
                if (tempAspectArgsStorage == null && ((long) tempOptimizations & IgnoreEventArgs) == 0)
                {
                    // Built with no redirection mapping and this advice's own mask, so only the
                    // parts this advice needs are filled.
                    this.parent.methodExecutionAdviceArgsBuilder.EmitStoreMethodExecutionAdviceArgsIntoLocal(
                        this.transformationInstance.AspectWeaverInstance,
                        this.targetMethod, tempMethodMappingWriter,
                        null,
                        tempArgumentsWriter,
                        vWriter, tempOptimizations,
                        adviseContext.Context.InstructionBlock,
                        out tempAspectArgsStorage);
                }

                // By-ref parameter values are refreshed in the args before the call, unless the
                // advice ignores Arguments.
                if (this.hasByRefParameter && ((long) tempOptimizations & IgnoreGetArguments) == 0)
                {
                    EmitByRefArgumentsWriteBack(tempArgumentsWriter, tempMethodMappingWriter, vWriter);
                }

                // The return value goes into the args unless both IgnoreReturnValue bits are set,
                // the method returns void, or the context has no return variable.
                ITypeSignature targetReturnType = this.methodMapping.MethodSignature.ReturnType;
                // write the result, if it exists...
                if (((long) tempOptimizations & IgnoreReturnValue) != IgnoreReturnValue &&
                    !IntrinsicTypeSignature.Is(targetReturnType, IntrinsicType.Void) &&
                    adviseContext.Context.ReturnValueVariable != null)
                {
                    tempAspectArgsStorage.EmitLoad(vWriter);
                    vWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, adviseContext.Context.ReturnValueVariable);
                    vWriter.EmitConvertToObject(targetReturnType);
                    vWriter.EmitInstructionMethod(OpCodeNumber.Call, this.parent.assets.SetReturnValueMethod);
                }

                // Push the 'this' instance or null.
                if (!advice.GetMethod().Method.IsStatic)
                {
                    // Load 'this' pointer into evaluation stack
                    this.transformationInstance.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(vWriter,
                                                                                      tempMethodMappingWriter);
                }
                // Advices with the legacy signature take the args object as a parameter. Null is
                // passed when this advice's mask meant no local was created.
                if (advice.GetHasLegacyParameter())
                {
                    if (tempAspectArgsStorage != null)
                    {
                        tempAspectArgsStorage.EmitLoad(vWriter);
                    }
                    else
                    {
                        vWriter.EmitInstruction(OpCodeNumber.Ldnull);
                    }
                }

                EmitParameterBindings(adviseContext, advice, vWriter, tempMethodMappingWriter);
                this.EmitLoadAdvice(ref advice, vWriter);

                // After the call, values the advice put into Arguments are stored back into the
                // by-ref parameters, unless it ignores SetArguments.
                if (this.hasByRefParameter && (((long) tempOptimizations & IgnoreSetArguments) == 0))
                {
                    tempArgumentsWriter.EmitStoreByRefArguments(tempMethodMappingWriter, vWriter);
                }

                // Copies a ReturnValue changed by the advice back into the return variable. This
                // is not done when applied to a state machine, when SetReturnValue is ignored, or
                // for void methods.
                if (!this.transformationInstance.ApplyToStateMachine && ((long) tempOptimizations & IgnoreSetReturnValue) == 0 && (!IntrinsicTypeSignature.Is(targetReturnType, IntrinsicType.Void)))
                {
                    tempAspectArgsStorage.EmitLoad(vWriter);
                    vWriter.EmitInstructionMethod(OpCodeNumber.Call, this.parent.assets.GetReturnValueMethod);
                    vWriter.EmitConvertFromObject(targetReturnType);
                    vWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, adviseContext.Context.ReturnValueVariable);
                }

                // Detaching ends emission into this advice's sequence; the next Implement call
                // attaches its own.
                vWriter.DetachInstructionSequence();
            }

            /// <summary>
            /// Emits the handler body: save the exception, fill the args, call OnException
            /// (Tertiary), then act on the FlowBehavior it returns. Without an OnException method,
            /// the handler exists only to give OnExit the exception: it sets args.Exception and
            /// rethrows, and it needs an args local that an earlier advice already created.
            /// </summary>
            public void ImplementOnExceptionAdvice( MethodBodyWrappingAdviseContext adviseContext )
            {
                InstructionBlock block = adviseContext.InstructionBlock;
                InstructionWriter writer = adviseContext.InstructionWriter;
                MethodBodyDeclaration methodBody = block.MethodBody;
                // Defined on the root block with a debugger special short-lived name, typed as the
                // handler's exception type.
                this.exceptionVariable =
                    methodBody.RootInstructionBlock.DefineLocalVariable( this.transformationInstance.exceptionType,
                                                                        DebuggerSpecialNames.GetVariableSpecialName(
                                                                            "exception",
                                                                            DebuggerSpecialVariableKind.ShortLived ) );

                InstructionSequence instructionSequence = methodBody.CreateInstructionSequence();
                block.AddInstructionSequence( instructionSequence, NodePosition.Before, null );
                writer.AttachInstructionSequence( instructionSequence );
                writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

                // In a CLR catch handler the caught exception is on the evaluation stack on entry;
                // this saves it before anything else uses the stack.
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.exceptionVariable );

                AdviceTarget advice = this.parent.advices.Tertiary;
                // True when only OnExit needs the handler.
                bool isSingleRethrowLogic = !advice.HasMethod();

                ILocalStorage tempAspectArgsStorage = this.aspectArgsStorage;
                ArgumentsWriter tempArgumentsWriter = this.uncachedArgumentsWriter.Clone();
                MethodMappingWriter tempMethodMappingWriter = this.originalMethodMappingWriter.Clone();
                var tempOptimizations = (MethodExecutionAdviceOptimizations)advice.GetOptimizations();

                if ( !isSingleRethrowLogic )
                {
                    if ( tempAspectArgsStorage == null && ((long) tempOptimizations & IgnoreEventArgs) == 0 )
                    {
                        this.parent.methodExecutionAdviceArgsBuilder.EmitStoreMethodExecutionAdviceArgsIntoLocal(
                            this.transformationInstance.AspectWeaverInstance,
                            this.targetMethod, tempMethodMappingWriter,
                            null,
                            tempArgumentsWriter,
                            writer, tempOptimizations,
                            adviseContext.Context.InstructionBlock,
                            out tempAspectArgsStorage);
                    }
                    else
                    {
                        // A local that was reused, or skipped because of IgnoreEventArgs, is
                        // patched by CleanUpStaleArgs for the parts OnException needs but the
                        // entry mask skipped.
                        CleanUpStaleArgs(this.optimizations, tempOptimizations, tempAspectArgsStorage,
                                         tempArgumentsWriter, writer, tempMethodMappingWriter, adviseContext);
                    }
                }
                else
                {
                    if ( tempAspectArgsStorage == null )
                        throw new AssertionFailedException( "ourEventArgsVariable == null" );
                }

                // The AND keeps IgnoreGetException only if both OnException and OnExit set it, so
                // the exception is stored when either one reads it.
                if ( ((long) tempOptimizations & this.parent.advices.Quaternary.GetOptimizations() & IgnoreGetException) == 0 )
                {
                    tempAspectArgsStorage.EmitLoad( writer );
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.exceptionVariable );
                    writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.SetExceptionMethod );

                    // In the OnExit-only case, storing the exception and rethrowing is the whole
                    // handler.
                    if ( isSingleRethrowLogic )
                    {
                        writer.EmitInstruction( OpCodeNumber.Rethrow );
                        writer.DetachInstructionSequence();
                        return;
                    }
                }

                // Reaching this line without an OnException method means neither advice needed the
                // exception, and this assertion rejects that case.
                if ( isSingleRethrowLogic )
                {
                    throw new AssertionFailedException( "noOnExceptionAdvice" );
                }

                // By-ref values are refreshed in the args before OnException reads Arguments.
                if ( this.hasByRefParameter && ( (long) tempOptimizations & IgnoreGetArguments ) == 0 )
                {
                    EmitByRefArgumentsWriteBack( tempArgumentsWriter, tempMethodMappingWriter, writer );
                }

                GenericMethodReference adviceMethod = advice.GetMethod();
                if (!adviceMethod.Method.IsStatic)
                {
                    // Load 'this' pointer into evaluation stack
                    this.transformationInstance.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer,
                        tempMethodMappingWriter );
                }
                if ( advice.GetHasLegacyParameter() )
                {
                    if (tempAspectArgsStorage != null)
                    {
                        tempAspectArgsStorage.EmitLoad( writer );
                    }
                    else
                    {
                        writer.EmitInstruction( OpCodeNumber.Ldnull );
                    }
                }

                EmitParameterBindings(adviseContext, advice, writer, tempMethodMappingWriter);
                this.EmitLoadAdvice(ref advice, writer);

                if ( this.hasByRefParameter && (((long) tempOptimizations & IgnoreSetArguments) == 0) )
                {
                    tempArgumentsWriter.EmitStoreByRefArguments( tempMethodMappingWriter, writer );
                }

                // FlowBehavior dispatch is skipped for state machines or when OnException ignores
                // it; the handler then ends with the plain rethrow at the bottom.
                if ( !this.transformationInstance.ApplyToStateMachine && (advice.GetOptimizations() & IgnoreSetFlowBehavior) == 0 )
                {
                    tempAspectArgsStorage.EmitLoad( writer );
                    writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.GetFlowBehaviorMethod );

                    // Four target sequences are appended to the block, one per distinct outcome of
                    // the switch.
                    var cBlockRethrow = methodBody.CreateInstructionSequence();
                    block.AddInstructionSequence( cBlockRethrow, NodePosition.After, null );

                    var cBlockReturn = methodBody.CreateInstructionSequence();
                    block.AddInstructionSequence( cBlockReturn, NodePosition.After, null );

                    var cBlockThrow = methodBody.CreateInstructionSequence();
                    block.AddInstructionSequence( cBlockThrow, NodePosition.After, null );

                    var cBlockContinue = methodBody.CreateInstructionSequence();
                    block.AddInstructionSequence( cBlockContinue, NodePosition.After, null );

                    // Default, Continue, RethrowException, Return, ThrowException
                    writer.EmitSwitchInstruction( new[] { cBlockRethrow, cBlockContinue, cBlockRethrow, cBlockReturn, cBlockThrow } );

                    writer.DetachInstructionSequence();

                    // Rethrow
                    writer.AttachInstructionSequence( cBlockRethrow );
                    writer.EmitInstruction( OpCodeNumber.Rethrow );
                    writer.DetachInstructionSequence();

                    // Return
                    writer.AttachInstructionSequence( cBlockReturn );

                    ITypeSignature returnType = this.methodMapping.MethodSignature.ReturnType;

                    // Clears args.Exception before the method returns normally.
                    tempAspectArgsStorage.EmitLoad( writer );
                    writer.EmitInstruction( OpCodeNumber.Ldnull );
                    writer.EmitInstructionMethod( OpCodeNumber.Call,
                                                 this.parent.assets.SetExceptionMethod );

                    if ( !IntrinsicTypeSignature.Is( returnType, IntrinsicType.Void ) )
                    {
                        tempAspectArgsStorage.EmitLoad( writer );
                        writer.EmitInstructionMethod( OpCodeNumber.Call,
                                                     this.parent.assets.GetReturnValueMethod );
                        writer.EmitConvertFromObject( returnType );
                        writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc,
                                                            adviseContext.Context.ReturnValueVariable );
                    }

                    // Leave exits the protected region to the shared exit point, with the advice's
                    // return value already in the return variable.
                    writer.EmitBranchingInstruction( OpCodeNumber.Leave, adviseContext.Context.LeaveBranchTarget );
                    writer.DetachInstructionSequence();

                    // Throw the exception stored in the arguments.
                    writer.AttachInstructionSequence( cBlockThrow );
                    // Throws the exception the advice put in args.Exception, which may differ from
                    // the caught one.
                    tempAspectArgsStorage.EmitLoad( writer );
                    writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.GetExceptionMethod );
                    writer.EmitInstruction( OpCodeNumber.Throw );
                    writer.DetachInstructionSequence();

                    // Continue
                    writer.AttachInstructionSequence( cBlockContinue );
                    // Clears args.Exception. No branch is emitted, so execution continues after
                    // the handler code in this sequence.
                    tempAspectArgsStorage.EmitLoad( writer );
                    writer.EmitInstruction( OpCodeNumber.Ldnull );
                    writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.SetExceptionMethod );
                    writer.DetachInstructionSequence();
                    return;
                }

                writer.EmitInstruction( OpCodeNumber.Rethrow );
                writer.DetachInstructionSequence();
            }

            /// <summary>
            /// When the advice has AdviceInfo, emits loads for its bound parameters after the
            /// instance and legacy args. The original target is the public state machine method
            /// when one was given, otherwise the context's original element. Relies on
            /// parameterStateLoader captured from the advice group.
            /// </summary>
            private void EmitParameterBindings(MethodBodyWrappingAdviseContext adviseContext, AdviceTarget advice, InstructionWriter instructionWriter, MethodMappingWriter methodMappingWriter)
            {
                if ( advice.GetAdviceInfo() != null )
                {
                    var adviceContext = new AdviceParameterBindingEmitContext();
                    adviceContext.AspectWeaverInstance = this.transformationInstance.AspectWeaverInstance;
                    adviceContext.TargetDeclaration = (MetadataDeclaration) this.targetMethod;
                    adviceContext.InstructionWriter = instructionWriter;
                    adviceContext.MethodMappingWriter = methodMappingWriter;
                    adviceContext.OriginalTargetDeclaration = this.transformationInstance.publicStateMachineMethod ?? adviseContext.Context.OriginalTargetElement;

                    this.parameterStateLoader.EmitParameterLoads( advice.GetAdviceInfo(), adviceContext );
                }
            }

            /// <summary>
            /// OnExit and OnSuccess share ImplementAdviceBase and differ only in the slot passed.
            /// </summary>
            public void ImplementOnExitAdvice( MethodBodyWrappingAdviseContext adviseContext )
            {
                this.ImplementAdviceBase( adviseContext, ref this.parent.advices.Quaternary );
            }

            public void ImplementOnSuccessAdvice( MethodBodyWrappingAdviseContext adviseContext )
            {
                this.ImplementAdviceBase( adviseContext, ref this.parent.advices.Secondary );
            }


            /// <summary>
            /// Computes the shared mask, creates or patches the args local, and calls OnEntry. It
            /// then writes back the struct instance and by-ref arguments and handles
            /// FlowBehavior.Return, or async suspension. Finally it publishes PipelineState and
            /// redirects the method mapping.
            /// </summary>
            public void ImplementOnEntryAdvice( MethodBodyWrappingAdviseContext adviseContext )
            {
                if ( !this.HasOnEntryAdvice )
                    return;

                InstructionBlock block = adviseContext.InstructionBlock;
                InstructionWriter writer = adviseContext.InstructionWriter;
                MethodBodyDeclaration methodBody = block.MethodBody;

                InstructionSequence initialNop = block.MethodBody.CreateInstructionSequence();
                block.AddInstructionSequence( initialNop, NodePosition.Before, null );
                writer.AttachInstructionSequence( initialNop );
                writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

                AdviceTarget advice = this.parent.advices.Primary;

                // A bit stays set only if all five of entry, success, exit, yield and resume set
                // it, so the local holds every part any of them needs. Example: 4 & 4 & 0 & 4 & 4
                // = 0, so Arguments is filled. The OnException mask is left out; that handler
                // patches the local itself.
                this.optimizations =
                    (MethodExecutionAdviceOptimizations)
                    (advice.GetOptimizations() &
                         this.parent.advices.Secondary.GetOptimizations() &
                         this.parent.advices.Quaternary.GetOptimizations() &
                         this.parent.advices.Quinary.GetOptimizations() &
                         this.parent.advices.Senary.GetOptimizations());

                // write out the original args, it will be used for multiple invocations to advices.
                if ( advice.GetHasLegacyParameter() || this.parent.advices.Quaternary.GetHasLegacyParameter() || this.parent.advices.Secondary.GetHasLegacyParameter() )
                {
                    // The args local is made only when entry, exit or success takes the legacy
                    // args parameter. A new local is built with the redirection's mapping; a
                    // reused one is patched from the cached mask to the new mask.
                    if ( this.aspectArgsStorage == null )
                    {
                        this.parent.methodExecutionAdviceArgsBuilder.EmitStoreMethodExecutionAdviceArgsIntoLocal(
                            this.transformationInstance.AspectWeaverInstance,
                            this.targetMethod,
                            this.originalMethodMappingWriter,
                            adviseContext.Redirection.MethodMapping,
                            this.uncachedArgumentsWriter,
                            writer,
                            this.optimizations,
                            adviseContext.Context.InstructionBlock,
                            out this.aspectArgsStorage );
                    }
                    else
                    {
                        CleanUpStaleArgs(this.cachedItem.optimizations, this.optimizations,
                                         this.aspectArgsStorage, this.uncachedArgumentsWriter, writer,
                                         this.originalMethodMappingWriter, adviseContext);
                    }
                }

                // Read after the args emission, which can give the writer a cache local; it is
                // passed on through PipelineState.
                ILocalStorage cacheStorage = this.uncachedArgumentsWriter.CacheStorage;


                if ( advice.HasMethod() )
                {
                    GenericMethodReference adviceMethod = advice.GetMethod();

                    if (!adviceMethod.Method.IsStatic)
                    {
                        // Load 'this' pointer into evaluation stack
                        this.transformationInstance.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer,
                                                                                          this.originalMethodMappingWriter );
                    }
                    if ( advice.GetHasLegacyParameter() )
                    {
                        if (this.aspectArgsStorage != null)
                        {
                            this.aspectArgsStorage.EmitLoad( writer );
                        }
                        else
                        {
                            writer.EmitInstruction( OpCodeNumber.Ldnull );
                        }
                    }

                    AdviceInfo memberAdvice = this.parent.advices.Primary.GetAdviceInfo();

                    EmitParameterBindings(adviseContext, advice, writer, this.originalMethodMappingWriter);
                    this.EmitLoadAdvice( ref advice, writer );

                    // If this is a method on a value type, the advice may have rewritten the instance.
                    if ( this.isInstanceValueType && ( advice.GetOptimizations() & IgnoreSetInstance ) == 0 )
                    {
                        // EmitResetToken supplies args.Instance as the value, so a struct instance
                        // replaced by the advice is stored back through the by-ref instance.
                        this.originalMethodMappingWriter.EmitStoreInstance( true, writer, this.EmitResetToken );
                    }

                    ArgumentsWriter tempArgumentsWriter = this.uncachedArgumentsWriter.Clone();
                    // Stores values from Arguments back into by-ref parameters unless OnEntry
                    // ignores SetArguments.
                    if ( this.hasByRefParameter && ((advice.GetOptimizations() & IgnoreSetArguments) == 0) )
                    {
                        tempArgumentsWriter.EmitStoreByRefArguments( this.originalMethodMappingWriter, writer );
                    }

                    MethodExecutionAdviceOptimizations tempOptimizations = (MethodExecutionAdviceOptimizations) this.parent.advices.Primary.GetOptimizations();
                    // Flow is checked when OnEntry reads FlowBehavior from the args or binds a
                    // FlowBehavior parameter. In the second case the bound storage is read instead
                    // of the args.
                    bool checkFlowBehavior = ((long) tempOptimizations & IgnoreSetFlowBehavior) == 0;
                    FlowBehaviorParameterBinding flowBehaviorBinding = memberAdvice != null
                        ? (FlowBehaviorParameterBinding) memberAdvice.GetFirstParameter( typeof(FlowBehaviorAttribute) )
                        : null;
                    if ( checkFlowBehavior || flowBehaviorBinding != null )
                    {
                        if ( !this.transformationInstance.ApplyToStateMachine )
                        {
                            InstructionSequence cBlockReturn = methodBody.CreateInstructionSequence();
                            block.AddInstructionSequence( cBlockReturn, NodePosition.After, null );
                            InstructionSequence cBlockOK = methodBody.CreateInstructionSequence();
                            block.AddInstructionSequence( cBlockOK, NodePosition.After, null );

                            if ( checkFlowBehavior )
                            {
                                this.aspectArgsStorage.EmitLoad( writer );
                                writer.EmitInstructionMethod( OpCodeNumber.Call,
                                                             this.parent.assets.GetFlowBehaviorMethod );
                            }
                            else
                            {
                                object flowBehaviorState = this.parameterStateLoader.GetState<FlowBehaviorAttribute>();
                                flowBehaviorBinding.EmitLoadStorage( writer, flowBehaviorState );
                            }

                            // Only FlowBehavior.Return avoids the bne.un jump to cBlockOK and runs
                            // cBlockReturn; any other value lets the body run.
                            writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, (int)FlowBehavior.Return );
                            writer.EmitBranchingInstruction( OpCodeNumber.Bne_Un, cBlockOK );
                            writer.DetachInstructionSequence();

                            // Forward the return value and return.
                            writer.AttachInstructionSequence( cBlockReturn );
                            ITypeSignature returnType = this.methodMapping.MethodSignature.ReturnType;
                            if ( !IntrinsicTypeSignature.Is( returnType, IntrinsicType.Void ) )
                            {
                                this.aspectArgsStorage.EmitLoad( writer );
                                writer.EmitInstructionMethod( OpCodeNumber.Call,
                                                             this.parent.assets.GetReturnValueMethod );
                                writer.EmitConvertFromObject( returnType );
                                // Without a leave target the method ends with ret, and the
                                // converted return value stays on the stack as its operand.
                                if ( adviseContext.Context.LeaveBranchTarget != null )
                                {
                                    writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc,
                                                                        adviseContext.Context.ReturnValueVariable );
                                }
                            }

                            if ( adviseContext.Context.LeaveBranchTarget != null )
                            {
                                writer.EmitBranchingInstruction( OpCodeNumber.Leave,
                                                                adviseContext.Context.LeaveBranchTarget );
                            }
                            else
                            {
                                writer.EmitInstruction( OpCodeNumber.Ret );
                            }
                        }
                        else if (this.stateMachineInfo.Kind == AsyncMethodKind && flowBehaviorBinding != null)
                        {
                            // In async methods only a bound FlowBehavior parameter can ask to
                            // suspend. Without an Awaiter parameter, LA0154 is reported and no
                            // suspension code is emitted.
                            AwaiterParameterBinding awaiterBinding = (AwaiterParameterBinding) memberAdvice.GetFirstParameter( typeof (AwaiterAttribute) );
                            if (awaiterBinding == null)
                            {
                                ((MessageSource) SdkMessages.Messages).Write(MessageLocation.Of((object) this.stateMachineInfo.PublicMethod), ErrorSeverity, "LA0154", new object[] { memberAdvice.TargetElement, this.stateMachineInfo.PublicMethod });
                            }
                            else
                            {
                                // Both new sequences follow initialNop. The reset to Default comes
                                // after the unconditional leave, so it is not reached by falling
                                // through from the suspend path.
                                var storeReloadFlowBehaviorBlock = methodBody.CreateInstructionSequence();
                                block.AddInstructionSequence(storeReloadFlowBehaviorBlock, NodePosition.After, initialNop);
                                var skipOrReturnBlock = methodBody.CreateInstructionSequence();
                                block.AddInstructionSequence(skipOrReturnBlock, NodePosition.After, storeReloadFlowBehaviorBlock);

                                object flowBehaviorState = this.parameterStateLoader.GetState<FlowBehaviorAttribute>();
                                flowBehaviorBinding.EmitLoadStorage(writer, flowBehaviorState);

                                // if (flowBehavior != FlowBehavior.Yield)
                                writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, (int)FlowBehavior.Yield);
                                writer.EmitBranchingInstruction(OpCodeNumber.Bne_Un, skipOrReturnBlock);

                                // On the Yield path, the resume flag is set to 1 (EmitLoadDefault)
                                // before IsCompleted is checked.
                                adviseContext.StateMachineResumeFlagStorage.EmitStore(writer, EmitLoadDefault);

                                object awaiterState = this.parameterStateLoader.GetState<AwaiterAttribute>();
                                awaiterBinding.EmitIsCompletedCall(writer, awaiterState);
                                // A completed awaiter skips suspension and continues the body.
                                writer.EmitBranchingInstruction(OpCodeNumber.Brtrue, skipOrReturnBlock);

                                // Set the state to the resume state.
                                writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, adviseContext.Context.GetExtraData().get_Index());
                                writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, adviseContext.Context.GetContextVariable());

                                // The flow variable gets 0 before leaving MoveNext.
                                writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, 0);
                                writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc,
                                                                 adviseContext.Context.StateMachineFlowVariable);

                                // Skip the remaining MoveNext, and return from the method.
                                writer.EmitBranchingInstruction(OpCodeNumber.Leave, adviseContext.Context.LeaveBranchTarget);

                                writer.DetachInstructionSequence();

                                writer.AttachInstructionSequence(storeReloadFlowBehaviorBlock);

                                flowBehaviorBinding.EmitStoreBehavior( writer, flowBehaviorState, FlowBehavior.Default );
                                // The await call goes into the resume target's branch sequence,
                                // not the current one.
                                this.EmitImplementAwaiter(adviseContext, awaiterBinding, awaiterState);
                            }
                        }
                    }
                }

                writer.EmitNopIfNecessary();
                writer.DetachInstructionSequence();

                // requiresRewrite is sticky: it is true if an earlier transformation on this body
                // or this one needs rewriting. A later transformation with rewriteByRefArguments
                // then builds its own args local.
                this.cachedItem = new PipelineState
                                      {
                                          argsStorage = this.aspectArgsStorage,
                                          cacheStorage = cacheStorage,
                                          targetMethod =
                                              (MethodDefDeclaration) adviseContext.Context.TargetElement,
                                          optimizations = this.optimizations,
                                          requiresRewrite =
                                              this.cachedItem != null && this.cachedItem.requiresRewrite
                                              || this.parent.rewriteByRefArguments
                                      };

                // Later transformations on this body read this state in their constructors. The
                // new mapping makes woven code read MethodBase from args.Method.
                adviseContext.Redirection.SetPipelineStateItem( typeof(MethodExecutionTransformation), this.cachedItem );
                adviseContext.Redirection.MethodMapping = new AdviceMethodMapping(this.methodMapping,
                                                                                              this.aspectArgsStorage,
                                                                                              this.parent.assets);
            }

            /// <summary>
            /// Emits, once per resume point, the call to AwaitOnCompleted or AwaitUnsafeOnCompleted
            /// of the async method builder for the awaiter returned by the advice.
            /// </summary>
            private void EmitImplementAwaiter(MethodBodyWrappingAdviseContext adviseContext, AwaiterParameterBinding awaiterBinding, object awaiterState)
            {
                BranchTarget resumeTarget = adviseContext.Context.GetExtraData();
                // Returns when the resume target's branch sequence already holds code, so repeated
                // calls for one target emit nothing more.
                if (!resumeTarget.get_BranchSequence().IsEmpty)
                    return;

                using ( InstructionWriter instructionWriter = new InstructionWriter() )
                {
                    TypeDefDeclaration builderType = this.stateMachineInfo.AsyncMethodBuilderField.FieldType.GetTypeDefinition();
                    ITypeSignature awaiterType = awaiterBinding.GetAwaiterType(awaiterState);
                    // Awaiters assignable to ICriticalNotifyCompletion use AwaitUnsafeOnCompleted;
                    // all others use AwaitOnCompleted.
                    string awaitMethodName = TypeSignatureExtensions.IsAssignableTo(awaiterType, this.parent.assets.CriticalNotifyCompletionType)
                        ? "AwaitUnsafeOnCompleted"
                        : "AwaitOnCompleted";

                    // Looked up on the builder's type definition by name and by the two-by-ref
                    // generic signature from the assets.
                    GenericMethodReference awaitMethodDeclaration = builderType.FindMethod(awaitMethodName, this.parent.assets.AwaitMethodSignature);

                    ModuleDeclaration module = adviseContext.InstructionWriter.MethodBody.Module;

                    GenericMap builderGenericContext = ((IGeneric) this.stateMachineInfo.AsyncMethodBuilderField.FieldType).GetGenericContext(GenericContextOptions.None);
                    // The method's generic arguments are the awaiter type, then the state machine
                    // type in its canonical generic form.
                    ITypeSignature[] genericArguments = new ITypeSignature[]
                    {
                        awaiterType,
                        GenericHelper.GetCanonicalGenericInstance((IGenericTypeDefinition) this.stateMachineInfo.StateMachineType)
                    };

                    IMethod awaitMethod = awaitMethodDeclaration.GetInstance( module, new GenericMap(module, builderGenericContext, genericArguments) );

                    instructionWriter.AttachInstructionSequence( adviseContext.Context.GetExtraData().get_BranchSequence() );
                    // Pushes the address of the builder field, the awaiter's address, then a
                    // by-ref to the state machine for the call.
                    instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                    instructionWriter.EmitInstructionField(OpCodeNumber.Ldflda, this.stateMachineInfo.AsyncMethodBuilderField);
                    awaiterBinding.EmitLoadValueAddress(instructionWriter, awaiterState);
                    // For a struct state machine, ldarg.0 is already a managed pointer. For a
                    // class, the reference is stored in a local and that local's address is
                    // passed, because the builder method takes the state machine by ref.
                    if (this.stateMachineInfo.StateMachineTypeIsValueType)
                    {
                        instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                    }
                    else
                    {
                        instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                        instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, adviseContext.Context.StateMachineInstanceVariable);
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, adviseContext.Context.StateMachineInstanceVariable);
                    }
                    instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, awaitMethod);
                    instructionWriter.DetachInstructionSequence();
                }
            }

            public void ImplementOnResumeAdvice(MethodBodyWrappingAdviseContext adviseContext)
            {
                this.ImplementOnResumeAdvice(adviseContext, ref this.parent.advices.Senary, false);
            }

            /// <summary>
            /// Shared body of OnResume (Senary, isYield false) and OnYield (Quinary, isYield true).
            /// For iterator yields it swaps the current value with args.YieldValue around the call.
            /// For async resume it can suspend again when the advice asks to yield on an incomplete
            /// awaiter.
            /// </summary>
            void ImplementOnResumeAdvice(MethodBodyWrappingAdviseContext adviseContext, ref AdviceTarget advice, bool isYield)
            {
                InstructionBlock block = adviseContext.InstructionBlock;
                InstructionWriter writer = adviseContext.InstructionWriter;
                MethodMappingWriter tempMethodMappingWriter = this.originalMethodMappingWriter.Clone();
                ILocalStorage tempAspectArgsStorage = this.aspectArgsStorage;

                MethodBodyDeclaration methodBodyDeclaration = block.MethodBody;
                InstructionSequence instructionSequenceNop = methodBodyDeclaration.CreateInstructionSequence();
                block.AddInstructionSequence(instructionSequenceNop, NodePosition.Before, null);
                writer.AttachInstructionSequence(instructionSequenceNop);
                writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                ArgumentsWriter tempArgumentsWriter = this.uncachedArgumentsWriter.Clone();

                // Write out the args, if one doesn't exist yet.
                if (tempAspectArgsStorage == null && (advice.GetOptimizations() & IgnoreEventArgs) == 0)
                {
                    this.parent.methodExecutionAdviceArgsBuilder.EmitStoreMethodExecutionAdviceArgsIntoLocal(
                        this.transformationInstance.AspectWeaverInstance,
                        this.targetMethod, tempMethodMappingWriter,
                        null,
                        tempArgumentsWriter,
                        writer, (MethodExecutionAdviceOptimizations) advice.GetOptimizations(),
                        adviseContext.Context.InstructionBlock,
                        out tempAspectArgsStorage);
                }

                // Only yields of iterator or enumerator state machines touch the current-value
                // field; async yields and all resumes skip it.
                bool isIteratorYield = isYield && (this.stateMachineInfo.Kind == EnumeratorKind || this.stateMachineInfo.Kind == IteratorKind);

                IField canonicalCurrentField;
                if (isIteratorYield)
                {
                    canonicalCurrentField = GenericHelper.GetCanonicalGenericInstance(this.stateMachineInfo.CurrentValueField);

                    // Boxes the state machine's current value into args.YieldValue before the
                    // call, unless the advice ignores it.
                    if ((advice.GetOptimizations() & IgnoreGetYieldValue) == 0)
                    {
                        // Set the YieldValue in the args.
                        tempAspectArgsStorage.EmitLoad(writer);
                        writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                        writer.EmitInstructionField(OpCodeNumber.Ldfld, canonicalCurrentField);
                        writer.EmitConvertToObject(canonicalCurrentField.FieldType);
                        writer.EmitInstructionMethod(OpCodeNumber.Call,
                                                     this.parent.assets.SetYieldValueMethod);
                    }
                }
                else
                {
                    canonicalCurrentField = null;
                }


                // Push the 'this' instance or null.
                if (!advice.GetMethod().Method.IsStatic)
                {
                    // Load 'this' pointer into evaluation stack
                    this.transformationInstance.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(writer, tempMethodMappingWriter);
                }
                if (advice.GetHasLegacyParameter())
                {
                    if (tempAspectArgsStorage != null)
                    {
                        tempAspectArgsStorage.EmitLoad(writer);
                    }
                    else
                    {
                        writer.EmitInstruction(OpCodeNumber.Ldnull);
                    }
                }

                EmitParameterBindings(adviseContext, advice, writer, tempMethodMappingWriter);
                this.EmitLoadAdvice(ref advice, writer);

                // The suspension code applies only to the resume advice of async methods and reads
                // the Senary slot's AdviceInfo.
                if (this.stateMachineInfo.Kind == AsyncMethodKind && !isYield)
                {
                    AdviceInfo adviceInfo = this.parent.advices.Senary.GetAdviceInfo();
                    if (adviceInfo != null)
                    {
                        FlowBehaviorParameterBinding flowBehaviorBinding = (FlowBehaviorParameterBinding) adviceInfo.GetFirstParameter(typeof(FlowBehaviorAttribute));
                        if (flowBehaviorBinding != null)
                        {
                            AwaiterParameterBinding awaiterBinding = (AwaiterParameterBinding) adviceInfo.GetFirstParameter(typeof(AwaiterAttribute));
                            if (awaiterBinding == null)
                            {
                                ((MessageSource) SdkMessages.Messages).Write(MessageLocation.Of((object) this.stateMachineInfo.PublicMethod), ErrorSeverity, "LA0154", new object[] { adviceInfo.TargetElement, this.stateMachineInfo.PublicMethod });
                            }
                            else
                            {
                                // Both sequences follow the one holding the advice call. A flow
                                // behavior other than Yield jumps straight to the empty
                                // continueBlock.
                                var suspendBlock = methodBodyDeclaration.CreateInstructionSequence();
                                block.AddInstructionSequence(suspendBlock, NodePosition.After, instructionSequenceNop);
                                var continueBlock = methodBodyDeclaration.CreateInstructionSequence();
                                block.AddInstructionSequence(continueBlock, NodePosition.After, suspendBlock);

                                object flowBehaviorState = this.parameterStateLoader.GetState<FlowBehaviorAttribute>();
                                flowBehaviorBinding.EmitLoadStorage(writer, flowBehaviorState);

                                // if (flowBehavior != FlowBehavior.Yield)
                                writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, (int)FlowBehavior.Yield);
                                writer.EmitBranchingInstruction(OpCodeNumber.Bne_Un, continueBlock);

                                object awaiterState = this.parameterStateLoader.GetState<AwaiterAttribute>();
                                awaiterBinding.EmitIsCompletedCall(writer, awaiterState);
                                // An incomplete awaiter goes to suspendBlock; a completed one
                                // falls through.
                                writer.EmitBranchingInstruction(OpCodeNumber.Brfalse, suspendBlock);

                                // The awaiter has already completed: reset the flow behavior and invoke the advice again.
                                flowBehaviorBinding.EmitStoreBehavior(writer, flowBehaviorState, FlowBehavior.Default);
                                // The branch target is the start of the sequence holding the
                                // advice call, so everything emitted there, the advice call
                                // included, runs again.
                                writer.EmitBranchingInstruction(OpCodeNumber.Br, instructionSequenceNop);
                                writer.DetachInstructionSequence();

                                writer.AttachInstructionSequence(suspendBlock);
                                // Stores the resume index into the state variable and 0 into the
                                // flow variable, then leaves MoveNext.
                                writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, adviseContext.Context.GetExtraData().get_Index());
                                writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, adviseContext.Context.GetContextVariable());
                                writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, 0);
                                writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, adviseContext.Context.StateMachineFlowVariable);
                                writer.EmitBranchingInstruction(OpCodeNumber.Leave, adviseContext.Context.LeaveBranchTarget);

                                this.EmitImplementAwaiter(adviseContext, awaiterBinding, awaiterState);
                            }
                        }
                    }
                }

                // Writes a possibly changed args.YieldValue back into the current-value field,
                // unboxed to the field's type.
                if (isIteratorYield && (advice.GetOptimizations() & IgnoreSetYieldValue) == 0)
                {
                    writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                    tempAspectArgsStorage.EmitLoad(writer);
                    writer.EmitInstructionMethod(OpCodeNumber.Call, this.parent.assets.GetYieldValueMethod);
                    writer.EmitConvertFromObject(canonicalCurrentField.FieldType);
                    writer.EmitInstructionField(OpCodeNumber.Stfld, canonicalCurrentField);
                }

                writer.DetachInstructionSequence();
            }

            public void ImplementOnYieldAdvice(MethodBodyWrappingAdviseContext adviseContext)
            {
                this.ImplementOnResumeAdvice( adviseContext, ref this.parent.advices.Quinary, true );
            }

            /// <summary>
            /// Value loader for the struct instance write-back after OnEntry. It pushes
            /// args.Instance and needs aspectArgsStorage to be set.
            /// </summary>
            private void EmitResetToken(InstructionWriter instructionWriter)
            {
                this.aspectArgsStorage.EmitLoad(instructionWriter);
                instructionWriter.EmitInstructionMethod(OpCodeNumber.Call,
                                                        this.parent.assets.GetInstanceMethod);
            }

            /// <summary>
            /// Value loader that pushes the int32 constant 1; used to store the state machine
            /// resume flag.
            /// </summary>
            private static void EmitLoadDefault(InstructionWriter instructionWriter)
            {
                instructionWriter.EmitInstruction(OpCodeNumber.Ldc_I4_1);
            }

            #endregion
        }
    }

    /// <summary>
    /// Mapping installed as the redirection after OnEntry. It forwards signature, generic map,
    /// instance types and local definitions to the wrapped mapping, and its writer reads MethodBase
    /// from args.Method.
    /// </summary>
    private class AdviceMethodMapping : MethodMapping
    {
        private readonly MethodMapping parentMethodMapping;
        private readonly ILocalStorage aspectArgsStorage;
        private readonly ExecutionAdviceAssets assets;

        public AdviceMethodMapping(MethodMapping underlying, ILocalStorage aspectArgsVariable, ExecutionAdviceAssets assets)
            : base(underlying.Task, underlying.MethodMappingInformation)
        {
            this.parentMethodMapping = underlying;
            this.assets = assets;
            this.aspectArgsStorage = aspectArgsVariable;
        }

        public override MethodMappingWriter CreateWriter()
        {
            return new AdviceMethodMappingWriter(this);  
        }

        /// <summary>
        /// Locals are defined through the wrapped mapping, so they land in the same method body.
        /// </summary>
        public override ILocalStorage DefineLocalStorage(ITypeSignature type, InstructionBlock block, string name = null, bool isTemporary = true)
        {
            return parentMethodMapping.DefineLocalStorage(type, block, name, isTemporary);
        }

        public override GenericMap GenericMap
        {
            get { return parentMethodMapping.GenericMap; }
        }

        public override IMethodSignature MethodSignature
        {
            get { return parentMethodMapping.MethodSignature; }
        }

        public override ITypeSignature InstanceType
        {
            get { return parentMethodMapping.InstanceType; }
        }

        public override bool IsValueType
        {
            get { return parentMethodMapping.IsValueType; }
        }

        public override ITypeSignature InstanceValueType
        {
            get { return parentMethodMapping.InstanceValueType; }
        }

        /// <summary>
        /// Forwards instance and argument loads and stores to a writer of the wrapped mapping, and
        /// handles only the MethodBase context item itself.
        /// </summary>
        internal class AdviceMethodMappingWriter : MethodMappingWriter
        {
            private readonly MethodMappingWriter parentWriter;
            private readonly AdviceMethodMapping parentMethodMapping;

            public AdviceMethodMappingWriter(AdviceMethodMapping parent)
                : base(parent)
            {
                this.parentMethodMapping = parent;
                this.parentWriter = parent.parentMethodMapping.CreateWriter();
            }

            public override void EmitLoadInstance(bool load, InstructionWriter instructionWriter)
            {
                this.parentWriter.EmitLoadInstance(load, instructionWriter);
            }

            public override void EmitLoadArgument(int sourceIndex, InstructionWriter instructionWriter)
            {
                this.parentWriter.EmitLoadArgument(sourceIndex, instructionWriter);
            }

            public override void EmitStoreByRefArgument(int sourceIndex, Action<InstructionWriter> instanceLoader, InstructionWriter instructionWriter)
            {
                this.parentWriter.EmitStoreByRefArgument(sourceIndex, instanceLoader, instructionWriter);
            }

            public override void EmitStoreInstance(bool isByRef, InstructionWriter instructionWriter, Action<InstructionWriter> valueLoader)
            {
                this.parentWriter.EmitStoreInstance(isByRef, instructionWriter, valueLoader);
            }

            /// <summary>
            /// Supports only MethodBase and needs an args local. It pushes args.Method onto the
            /// stack and reports no local (storage is null) and nothing to destroy. Any other item
            /// throws ArgumentOutOfRangeException, and a missing args local throws
            /// InvalidOperationException.
            /// </summary>
            public override void EmitStoreContextItemIntoLocal(MethodMappingContextItem item, InstructionWriter writer, ref ILocalStorage storage, out bool destroyStorage)
            {
                if (item != MethodMappingContextItem.MethodBase)
                    throw new ArgumentOutOfRangeException("methodMappingContextItem");

                if (parentMethodMapping.aspectArgsStorage == null)
                    throw new InvalidOperationException();

                parentMethodMapping.aspectArgsStorage.EmitLoad(writer);
                writer.EmitInstructionMethod(OpCodeNumber.Call, this.parentMethodMapping.assets.GetMethodMethod);

                destroyStorage = false;
                storage = null;

            }
        }
    }

    /// <summary>
    /// Resolves in one module the MethodExecutionArgs and AdviceArgs accessors and types that the
    /// emitted IL calls. The Instance accessors come from AdviceArgs and all other methods from
    /// MethodExecutionArgs.
    /// </summary>
    private sealed class ExecutionAdviceAssets
    {
        public readonly IMethod GetFlowBehaviorMethod;
        public readonly IMethod GetInstanceMethod;
        public readonly IMethod SetExceptionMethod;
        public readonly IMethod GetReturnValueMethod;
        public readonly IMethod SetReturnValueMethod;
        public readonly IMethod GetYieldValueMethod;
        public readonly IMethod SetYieldValueMethod;
        public readonly IMethod SetInstanceMethod;
        public readonly IMethod SetArgumentsMethod;
        public readonly ITypeSignature ExceptionType;
        public readonly IMethod SetMethodMethod;
        public readonly IMethod GetMethodMethod;
        public readonly IMethod GetExceptionMethod;
        public readonly MethodSignature AwaitMethodSignature;
        public readonly ITypeSignature CriticalNotifyCompletionType;

        public ExecutionAdviceAssets(ModuleDeclaration module)
        {

            INamedType staticAdviceArgsType = (INamedType)module.Cache.GetType(typeof(MethodExecutionArgs));
            INamedType staticAdviceArgsTypeBase = (INamedType)module.Cache.GetType(typeof(AdviceArgs));

            this.SetExceptionMethod = module.FindMethod(staticAdviceArgsType, "set_Exception");
            this.GetExceptionMethod = module.FindMethod(staticAdviceArgsType, "get_Exception");
            this.SetMethodMethod = module.FindMethod(staticAdviceArgsType, "set_Method");
            this.GetMethodMethod = module.FindMethod(staticAdviceArgsType, "get_Method");
            this.SetReturnValueMethod = module.FindMethod(staticAdviceArgsType, "set_ReturnValue");
            this.GetReturnValueMethod = module.FindMethod(staticAdviceArgsType, "get_ReturnValue");
            this.SetYieldValueMethod = module.FindMethod(staticAdviceArgsType, "set_YieldValue");
            this.GetYieldValueMethod = module.FindMethod(staticAdviceArgsType, "get_YieldValue");
            this.GetFlowBehaviorMethod = module.FindMethod(staticAdviceArgsType, "get_FlowBehavior");
            this.GetInstanceMethod = module.FindMethod(staticAdviceArgsTypeBase, "get_Instance");
            this.SetInstanceMethod = module.FindMethod(staticAdviceArgsTypeBase, "set_Instance");
            this.SetArgumentsMethod = module.FindMethod(staticAdviceArgsType, "set_Arguments");
            this.ExceptionType = module.FindType(typeof(Exception));
            // Bound with DontThrowException, so an unresolvable ICriticalNotifyCompletion does not
            // fail asset creation.
            this.CriticalNotifyCompletionType = module.FindType(typeof(System.Runtime.CompilerServices.ICriticalNotifyCompletion), BindingOptions.DontThrowException);

            // Signature of the builders' await methods: instance, void, two by-ref parameters
            // typed by method generic parameters 0 and 1, and two generic parameters.
            this.AwaitMethodSignature = new MethodSignature(module, CallingConvention.HasThis, module.Cache.GetIntrinsic(IntrinsicType.Void), 
                new ITypeSignature[] {
                    new PointerTypeSignature( GenericParameterTypeSignature.GetInstance(module, 0, GenericParameterKind.Method), true ),
                    new PointerTypeSignature( GenericParameterTypeSignature.GetInstance(module, 1, GenericParameterKind.Method), true ) }, 2);
        }
    }

    /// <summary>
    /// State passed between transformations on one body through the pipeline item keyed by
    /// typeof(MethodExecutionTransformation).
    /// </summary>
    private class PipelineState
    {
        /// <summary>
        /// Body the state was made for; readers ignore the state for any other method.
        /// </summary>
        public MethodDefDeclaration targetMethod;
        public ILocalStorage argsStorage;
        /// <summary>
        /// Mask the args local was built with.
        /// </summary>
        public MethodExecutionAdviceOptimizations optimizations;
        /// <summary>
        /// Local the argument values were cached in, or null.
        /// </summary>
        public ILocalStorage cacheStorage;
        /// <summary>
        /// Once set by any transformation in the chain, it stays set.
        /// </summary>
        public bool requiresRewrite;
    }
}
