/*
 * Weaves method logging into each target method by wrapping its body with entry, success,
 * exception, yield and resume advices that emit IL. The transformation hands out one
 * transformation instance per method, which picks body-wrapping options and weaving-symbol
 * attributes from the logging profile. That instance builds an Implementation for each body
 * transformation; its constructor trims the profile's enabled record kinds and decides which
 * advices exist. Every advice goes through EmitMessage, which writes a guarded try/catch block:
 * test whether logging is enabled, open or reuse a logging context, fill a record and finish it in
 * EmitWrite. The status local, enabled flag, timestamp and context local are first set while
 * emitting the entry advice, so later advices assume the entry advice was emitted before them.
 */
using System;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.MethodBodyWrapping;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Patterns.Diagnostics.Weaver.Logging
{
    /// <summary>
    /// Aspect transformation that produces the per-method logging instances below; it keeps the
    /// compiler adapter service so the nested Implementation can hand it to MethodContextFormatter.
    /// </summary>
    sealed class MethodLoggingAspectTransformation : LoggingAspectTransformationBase
    {
        /// <summary>
        /// Read only from EmitWrite, through the parent chain, when a MethodContextFormatter is
        /// built.
        /// </summary>
        private readonly ICompilerAdapterService compilerAdapterService;

        public MethodLoggingAspectTransformation( AspectWeaver aspectWeaver, ICompilerAdapterService compilerAdapterService )
            : base( aspectWeaver )
        {
            this.compilerAdapterService = compilerAdapterService;
        }

        /// <summary>
        /// The display name does not depend on the semantic; every wrapped method reports the same
        /// text.
        /// </summary>
        public override string GetDisplayName( MethodSemantics semantic )
        {
            return "Adds logging";
        }

        /// <summary>
        /// Factory for the per-method instance; LoggingProfileInfo carries both the profile and the
        /// static field that holds it at run time.
        /// </summary>
        public AspectWeaverTransformationInstance CreateInstance( AspectWeaverInstance aspectWeaverInstance,
                                                                  MethodDefDeclaration targetElement, StateMachineInfo stateMachineInfo,
                                                                  LoggingProfileInfo profile )
        {
            return new MethodLoggingTransformationInstance( this, aspectWeaverInstance, targetElement, stateMachineInfo, profile );
        }

        /// <summary>
        /// Per-method transformation instance: it chooses the body-wrapping options and
        /// state-machine handling, then supplies an Implementation that emits the actual advices.
        /// </summary>
        sealed class MethodLoggingTransformationInstance : MethodBodyWrappingTransformationInstance
        {
            private readonly MethodLoggingAspectTransformation parent;
            private readonly StateMachineInfo stateMachineInfo;
            private readonly LoggingProfile profile;
            /// <summary>
            /// Static field loaded with Ldsfld in the emitted IL to reach the profile object at run
            /// time; it is passed on to every Implementation.
            /// </summary>
            private readonly IField? profileField;
            /// <summary>
            /// Kept so that Implementation and the MethodContextFormatter see the declaration the
            /// aspect was applied to, not a rewritten copy.
            /// </summary>
            private readonly MethodDefDeclaration originalTargetElement;

            /// <summary>
            /// Starts from the base options and adds flags. IncludeAwaitedTask turns off
            /// substitution and copying into the async state machine. Finally blocks are never
            /// duplicated and an async call id is always requested.
            /// </summary>
            public override MethodBodyTransformationOptions GetOptions( MetadataDeclaration originalTargetElement,
                                                                        MethodSemantics semantic )
            {
                var options = base.GetOptions( originalTargetElement, semantic );

                if ( this.profile.IncludeAwaitedTask )
                {
                    // These two flags are added only when the awaited task is logged, which is
                    // when EmitSetCurrentTask and EmitSetAwaitedTask read the builder field and
                    // awaited-task variables of the state machine.
                    options |= MethodBodyTransformationOptions.DoNotSubstitute;
                    options |= MethodBodyTransformationOptions.DoNotCopyToAsyncStateMachine;
                }

                // RequiresAsyncCallId is needed because EmitSetContextVariable loads the state
                // machine's AsyncCallIdField when it opens an async context.
                options |=
                    MethodBodyTransformationOptions
                        .DoNotDuplicateFinallyBlocks | MethodBodyTransformationOptions.RequiresAsyncCallId;

                return options;
            }

            /// <summary>
            /// The weaving-symbol attributes are computed by a static helper because they must be
            /// ready before the base constructor runs.
            /// </summary>
            public MethodLoggingTransformationInstance( MethodLoggingAspectTransformation parent,
                                                        AspectWeaverInstance aspectWeaverInstance,
                                                        MethodDefDeclaration originalTargetElement,
                                                        StateMachineInfo stateMachineInfo,
                                                        LoggingProfileInfo profile )
                : base( parent, aspectWeaverInstance, GetSymJoinPointAttributes( aspectWeaverInstance, profile.Profile, stateMachineInfo.Kind ) )
            {
                this.parent = parent;
                this.stateMachineInfo = stateMachineInfo;
                this.profile = profile.Profile;
                this.profileField = profile.Field;
                this.originalTargetElement = originalTargetElement;

                // The state machine is modified only when diagnostics semantically advise it;
                // otherwise it is left alone and no yield or resume hooks are woven into it.
                this.StateMachineTransformationKind = stateMachineInfo.IsSemanticallyAdvisedByDiagnostics()
                                                          ? StateMachineTransformationKind.ModifyStateMachine
                                                          : StateMachineTransformationKind.None;
            }

            /// <summary>
            /// Counts the lines of code the logging replaces and stores that count in the weaving
            /// symbol attributes as LinesOfCodeAvoided. Examples: default level set, async method,
            /// IncludeExecutionTime true gives 5 + 2 + 1 = 8. Default level None, exception level
            /// set, no timing gives 3. Both levels None and no timing gives 0.
            /// </summary>
            static SymJoinPointAttributes GetSymJoinPointAttributes( AspectWeaverInstance aspectWeaverInstance, LoggingProfile profile,
                                                                     StateMachineKind stateMachineKind )
            {
                var attributes = 0;

                // exception logging
                if ( profile.DefaultOptions.Level != LogLevel.None )
                {
                    // The default level being on counts for the entry, success and exception
                    // handling together; the exception-only branch below counts less.
                    attributes += 5;

                    if ( stateMachineKind == StateMachineKind.Async )
                    {
                        // Async methods add two more lines, for the await and resume records.
                        attributes += 2;
                    }
                }
                else if ( profile.ExceptionOptions.Level != LogLevel.None )
                {
                    // Reached only when default logging is off and exception logging alone is on.
                    attributes += 3;
                }

                // execution time
                if ( (profile.ExecutionTimeThreshold > 0 && profile.DefaultOptions.Level <= LogLevel.Warning) || profile.IncludeExecutionTime )
                {
                    // One more line for timing. Either the profile always includes the execution
                    // time, or a positive threshold applies at a default level no higher than
                    // Warning.
                    attributes += 1;
                }

                // Starts from the attributes the aspect weaver instance already has and overrides
                // only LinesOfCodeAvoided.
                var symAttributes = aspectWeaverInstance.GetWeavingSymbolAttributes();
                symAttributes.LinesOfCodeAvoided = attributes;

                return symAttributes;
            }

            /// <summary>
            /// A new Implementation is built for each body transformation context. Its constructor
            /// changes the profile's EnabledRecordKinds, so the record kinds seen afterwards
            /// reflect the levels set to None.
            /// </summary>
            protected override IMethodBodyWrappingAdvices GetAdvices( MethodBodyTransformationContext context )
            {
                return new Implementation( this, context, this.profile, profileField );
            }

            /// <summary>
            /// Emits the IL for each advice. Per-method state such as the status, enabled flag,
            /// timestamp and logging context is created in the first advice that needs it and
            /// reused by later ones through the fields below.
            /// </summary>
            sealed class Implementation : LoggingAspectTransformationBase.LoggingAspectImplementationBase,
                                          IStateMachineWrappingAdvices, IMethodBodyWrappingAdvices
            {
                private readonly MethodLoggingTransformationInstance parent;
                /// <summary>
                /// Same static profile field the parent instance holds; the option getters emitted
                /// in EmitMessage load it.
                /// </summary>
                private readonly IField? profileField;
                /// <summary>
                /// True only when a positive ExecutionTimeThreshold is set and the default level is
                /// not above the exception level. It turns on overtime checking in the success
                /// advice.
                /// </summary>
                private readonly bool hasThresholdWarning;
                /// <summary>
                /// True when overtime checking is on or the profile always includes the execution
                /// time; it forces an entry advice so the start timestamp gets recorded.
                /// </summary>
                private readonly bool trackExecutionTime;
                /// <summary>
                /// Start timestamp local, created only by EmitStartTrackingTime during the entry
                /// advice and read back by EmitGetExecutionTime; the success advice dereferences it
                /// without a null check.
                /// </summary>
                private ILocalStorage? timestampVariable;
                private readonly bool defaultLoggingEnabled;
                /// <summary>
                /// A single record-info local, created in the constructor and refilled by
                /// EmitCreateLogRecordInfo for every message.
                /// </summary>
                private readonly LocalVariableSymbol recordInfoLocal;
                /// <summary>
                /// Set through the ref argument of EmitLog; EmitCatchBlock loads it, so it must be
                /// assigned before the catch block is emitted.
                /// </summary>
                private LocalVariableSymbol? recordBuilderVariable;
                /// <summary>
                /// Level used by the entry message's enabled check; later messages at the same
                /// level reuse defaultLoggingEnabledLocal instead of querying again.
                /// </summary>
                private LogLevel defaultLogLevel;
                /// <summary>
                /// Source status captured by the entry message; later messages reuse it, and the
                /// catch block passes it on when it is present.
                /// </summary>
                private ILocalStorage? defaultStatusLocal;
                /// <summary>
                /// Boolean local set to true once the entry message has passed its check and opened
                /// its context.
                /// </summary>
                private ILocalStorage? defaultLoggingEnabledLocal;
                /// <summary>
                /// Long-lived logging context opened by the first non-ephemeral call of
                /// EmitSetContextVariable; resume and restore calls load it later.
                /// </summary>
                private ILocalStorage? methodContextLocal;

                public Implementation( MethodLoggingTransformationInstance parent,
                                       MethodBodyTransformationContext transformationContext, LoggingProfile profile,
                                       IField? profileField )
                    : base( parent.parent, parent.originalTargetElement, transformationContext, profile, profileField )
                {
                    this.parent = parent;
                    this.profileField = profileField;

                    // disable lines if profile levels are 0
                    if ( this.Profile.DefaultOptions.Level == LogLevel.None )
                    {
                        // With the default level at None, every non-exception record kind is
                        // removed from the enabled set, so later bit tests in EmitMessage and
                        // EmitWrite treat them as statically disabled.
                        this.Profile.EnabledRecordKinds &=
                            ~(LogRecordKind.MethodEntry | LogRecordKind.MethodSuccess | LogRecordKind.AsyncMethodAwait |
                              LogRecordKind.AsyncMethodResume | LogRecordKind.IteratorYield | LogRecordKind.IteratorMoveNext);
                    }

                    if ( this.Profile.ExceptionOptions.Level == LogLevel.None )
                    {
                        // Likewise, exception records are dropped when the exception level is
                        // None.
                        this.Profile.EnabledRecordKinds &= ~LogRecordKind.MethodException;
                    }

                    // determine whether the execution must be tracked
                    if ( this.Profile.ExecutionTimeThreshold > 0 )
                    {
                        // An overtime warning is logged at the exception level. If the default
                        // level is higher than that, the code reports warning DIA003 for the
                        // target and does no threshold tracking. Otherwise threshold tracking is
                        // turned on.
                        if ( this.Profile.DefaultOptions.Level > this.Profile.ExceptionOptions.Level )
                        {
                            DiagnosticsMessageSource.Instance.Write( transformationContext.TargetElement, SeverityType.Warning, "DIA003",
                                                                     transformationContext.TargetElement, this.Profile.DefaultOptions.Level );
                        }
                        else
                        {
                            this.hasThresholdWarning = true;
                            this.trackExecutionTime = true;
                        }
                    }

                    if ( this.Profile.IncludeExecutionTime )
                    {
                        // IncludeExecutionTime turns on time tracking even when no threshold is
                        // set; hasThresholdWarning stays false in that case.
                        this.trackExecutionTime = true;
                    }

                    // Resolved in the current module so it can be given to the framework as the
                    // only exception type to advise.
                    var exceptionType = this.parent.AspectWeaver.Module.Cache.GetType( typeof( Exception ) );

                    this.defaultLoggingEnabled = this.Profile.DefaultOptions.Level != LogLevel.None;
                    var exceptionLoggingEnabled = this.Profile.ExceptionOptions.Level != LogLevel.None;

                    // An entry advice is needed either to log entry or only to record the start
                    // timestamp.
                    this.HasOnEntryAdvice = this.defaultLoggingEnabled || this.trackExecutionTime;
                    this.HasOnExitAdvice = false;
                    // A success advice is needed either to log success or only to check for
                    // overtime, even when default logging is off.
                    this.HasOnSuccessAdvice = this.defaultLoggingEnabled || this.hasThresholdWarning;

                    if ( exceptionLoggingEnabled )
                    {
                        // With exception logging off the property is left unset, so no exception
                        // advice is requested.
                        this.ExceptionAdviceTypes = new[] { exceptionType };
                    }

                    // Yield and resume records exist only for default logging; nothing about
                    // timing needs them.
                    this.HasOnYieldAdvice = this.defaultLoggingEnabled;
                    this.HasOnResumeAdvice = this.defaultLoggingEnabled;

                    // Created once up front in the transformation's root instruction block, so
                    // every message shares the same record-info local.
                    this.recordInfoLocal = this.CreateLogRecordInfoLocal( this.TransformationContext.InstructionBlock );
                }

                /// <summary>
                /// Emits code that leaves a logging context in a local and returns that local. An
                /// ephemeral context is used when one is asked for or entry logging is disabled.
                /// Otherwise a single long-lived context suited to the method kind is opened once
                /// and cached.
                /// </summary>
                private ILocalStorage EmitSetContextVariable( InstructionWriter writer, InstructionBlock variableBlock,
                                                              bool ephemeral = false )
                {
                    // Each ephemeral request defines a fresh local. If the long-lived context
                    // already exists, the emitted IL prefers it at run time and opens an ephemeral
                    // context only when it is null.
                    if ( ephemeral || (this.parent.profile.EnabledRecordKinds & LogRecordKind.MethodEntry) == 0 )
                    {
                        // In most cases, we won't have a conditional logger for messages, which would lead to a null
                        // reference exception later on. Rather than checking to make sure we can use the logger before
                        // every call, just create a temporary context and discard it once the advice is complete.
                        var loggingBackendLocal = this.TransformationContext.MethodMapping.DefineLocalStorage(
                            this.Assets.LoggingContextType, variableBlock, "loggingContext", false );

                        loggingBackendLocal.EmitStore( writer, storeWriter =>
                        {
                            InstructionSequence? loggingContextBranch = null;
                            InstructionSequence? endBranch = null;
                            // The branch sequences are added only when a long-lived context local
                            // exists; without one the code opens an ephemeral context
                            // unconditionally.
                            if ( this.methodContextLocal != null )
                            {
                                loggingContextBranch = storeWriter.CurrentInstructionSequence.ParentInstructionBlock.AddInstructionSequence(
                                    null, NodePosition.After, storeWriter.CurrentInstructionSequence );
                                endBranch = storeWriter.CurrentInstructionSequence.ParentInstructionBlock.AddInstructionSequence(
                                    null, NodePosition.After, loggingContextBranch );

                                this.methodContextLocal.EmitLoad( storeWriter );
                                // A null long-lived context jumps to loggingContextBranch, which
                                // opens an ephemeral context. A non-null one is reloaded and jumps
                                // over that code, so either path leaves exactly one context on the
                                // stack for the store.
                                storeWriter.EmitBranchingInstruction( OpCodeNumber.Brfalse, loggingContextBranch );
                                this.methodContextLocal.EmitLoad( storeWriter );
                                storeWriter.EmitBranchingInstruction( OpCodeNumber.Br, endBranch );

                                // The writer moves onto loggingContextBranch so that the
                                // ephemeral-open instructions below land in that branch.
                                storeWriter.DetachInstructionSequence();
                                storeWriter.AttachInstructionSequence( loggingContextBranch );
                            }

                            // Loads the profile from its static field, gets its backend, and
                            // passes the member-info address to open the ephemeral context.
                            storeWriter.EmitInstructionField( OpCodeNumber.Ldsfld, this.ProfileField );
                            storeWriter.EmitInstructionMethod( OpCodeNumber.Call, this.Assets.LoggingProfileBackendGetter );
                            this.MemberInfoLocal.EmitLoadAddress( storeWriter );
                            storeWriter.EmitInstructionMethod( OpCodeNumber.Call, this.Assets.LoggingBackendOpenEphemeralContextMethod );

                            if ( endBranch != null )
                            {
                                // Moving onto endBranch makes the enclosing store come after both
                                // branches, where they join.
                                storeWriter.DetachInstructionSequence();
                                storeWriter.AttachInstructionSequence( endBranch );
                            }
                        } );

                        return loggingBackendLocal;
                    }
                    else
                    {
                        // Once created, the long-lived context is reused by every later
                        // non-ephemeral request without emitting anything new.
                        if ( this.methodContextLocal != null )
                        {
                            return this.methodContextLocal;
                        }

                        // Iterator methods pass the state machine instance (Ldarg_0) along with
                        // the member info when opening an enumerator context.
                        if ( this.parent.stateMachineInfo.Kind == StateMachineKind.Enumerator )
                        {
                            this.methodContextLocal = this.TransformationContext.MethodMapping.DefineLocalStorage(
                                this.Assets.EnumeratorLoggingContextType, variableBlock, "loggingContext", true );

                            this.methodContextLocal.EmitStore( writer, w =>
                            {
                                w.EmitInstructionField( OpCodeNumber.Ldsfld, this.ProfileField );
                                w.EmitInstructionMethod( OpCodeNumber.Call, this.Assets.LoggingProfileBackendGetter );

                                w.EmitInstruction( OpCodeNumber.Ldarg_0 );
                                this.MemberInfoLocal.EmitLoadAddress( w );

                                w.EmitInstructionMethod( OpCodeNumber.Call, this.Assets.LoggingBackendOpenEnumeratorContextMethod );
                            } );
                        }
                        else if ( this.parent.stateMachineInfo.Kind == StateMachineKind.Async )
                        {
                            this.methodContextLocal = this.TransformationContext.MethodMapping.DefineLocalStorage(
                                this.Assets.AsyncLoggingContextType, variableBlock, "loggingContext", true );

                            this.methodContextLocal.EmitStore( writer, w =>
                            {
                                w.EmitInstructionField( OpCodeNumber.Ldsfld, this.ProfileField );
                                w.EmitInstructionMethod( OpCodeNumber.Call, this.Assets.LoggingProfileBackendGetter );

                                w.EmitInstruction( OpCodeNumber.Ldarg_0 );
                                w.EmitInstructionField( OpCodeNumber.Ldfld,
                                                        this.TransformationContext.StateMachine.AsyncCallIdField.GetCanonicalGenericInstance() );

                                this.MemberInfoLocal.EmitLoadAddress( w );

                                w.EmitInstructionMethod( OpCodeNumber.Call, this.Assets.LoggingBackendOpenAsyncContextMethod );
                            } );
                        }
                        else
                        {
                            // For all other methods a sync context is opened from the backend and
                            // the member info only.
                            this.methodContextLocal = this.TransformationContext.MethodMapping.DefineLocalStorage(
                                this.Assets.SyncLoggingContextType, variableBlock, "loggingContext", false );

                            this.methodContextLocal.EmitStore( writer, w =>
                            {
                                w.EmitInstructionField( OpCodeNumber.Ldsfld, this.ProfileField );
                                w.EmitInstructionMethod( OpCodeNumber.Call, this.Assets.LoggingProfileBackendGetter );
                                this.MemberInfoLocal.EmitLoadAddress( w );

                                w.EmitInstructionMethod( OpCodeNumber.Call, this.Assets.LoggingBackendOpenSyncContextMethod );
                            } );
                        }

                        return this.methodContextLocal;
                    }
                }

                /// <summary>
                /// Adds a catch handler for Assets.ExceptionType right after tryBlock. It passes
                /// the status source, or null when no status was captured, and the record builder
                /// to OnInternalExceptionMethod. The handler does not rethrow; it leaves to
                /// continueSequence, so the wrapped method continues after the logging block.
                /// </summary>
                private void EmitCatchBlock( InstructionBlock tryBlock, InstructionSequence continueSequence, InstructionWriter writer,
                                             CategoryBuilder categoryBuilder )
                {
                    // The catch block is placed as the next sibling of tryBlock, which handler
                    // registration requires.
                    var catchBlock = tryBlock.ParentBlock!.AddChildBlock( null, NodePosition.After, tryBlock );
                    catchBlock.Comment = "Logging catch block";

                    tryBlock.AddExceptionHandlerCatch( this.Assets.ExceptionType, catchBlock );

                    var catchSequence = catchBlock.AddInstructionSequence();
                    writer.AttachInstructionSequence( catchSequence );

                    if ( this.defaultStatusLocal != null )
                    {
                        categoryBuilder.EmitGetSource( writer, this.defaultStatusLocal );
                    }
                    else
                    {
                        writer.EmitInstruction( OpCodeNumber.Ldnull );
                    }

                    // recordBuilderVariable must already be set here; EmitMessage calls EmitLog,
                    // which assigns it through ref, before calling this method.
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.recordBuilderVariable );
                    writer.EmitInstructionMethod( OpCodeNumber.Call, this.Assets.OnInternalExceptionMethod );

                    writer.EmitBranchingInstruction( OpCodeNumber.Leave, continueSequence );

                    writer.DetachInstructionSequence();
                }

                /// <summary>
                /// Emits an instruction block capable of logging the message at the provided <paramref name="logLevel"/> and <paramref name="logRecordKind"/>.
                /// </summary>
                /// <param name="adviseContext">Method body wrapping advise context.</param>
                /// <param name="logLevel">Log level of the message.</param>
                /// <param name="logRecordKind">Kind of the message.</param>
                /// <param name="logOptions">Logging options for the message.</param>
                private void EmitMessage( MethodBodyWrappingAdviseContext adviseContext, LogLevel logLevel, LogRecordKind logRecordKind,
                                          LoggingOptions logOptions )
                {
                    // Advice targets other than method definitions get no logging code at all.
                    if ( !(adviseContext.Context.TargetElement is MethodDefDeclaration) )
                    {
                        return;
                    }

                    var assets = this.parent.parent.Assets;

                    // Three child blocks are added in order: currentBlock holds the guards,
                    // tryBlock holds the logging under protection, and afterBlock holds the join
                    // point for every skip and leave.
                    var methodRootBlock = adviseContext.InstructionBlock;
                    var currentBlock = methodRootBlock.AddChildBlock();
                    InstructionBlock tryBlock = methodRootBlock.AddChildBlock();
                    tryBlock.Comment = "Logging try block";
                    InstructionBlock afterBlock = methodRootBlock.AddChildBlock();
                    afterBlock.Comment = "Logging after block";

                    InstructionWriter writer = adviseContext.InstructionWriter;
                    writer.AttachInstructionSequence( currentBlock.AddInstructionSequence() );

                    // Emit a hidden sequence point. This is not 100% correct, but prevents the debugger from ever seeing this code.
                    writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

                    // store the exception if there is one
                    LocalVariableSymbol? exceptionVariable = null;
                    // In the exception advice the exception object the handler starts with is on
                    // the stack; storing it first keeps it for WriteException and leaves the stack
                    // empty for the code that follows.
                    if ( adviseContext.ExceptionType != null )
                    {
                        exceptionVariable = methodRootBlock.DefineLocalVariable(
                            adviseContext.ExceptionType,
                            DebuggerSpecialNames.GetVariableSpecialName( "ex", DebuggerSpecialVariableKind.CodeWeaver ) );

                        writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, exceptionVariable );
                    }

                    LocalVariableSymbol? executionTimeLocal = null;
                    LocalVariableSymbol? isOvertimeLocal = null;

                    // For overtime checking the emitted IL computes isOvertime = (timestamp > 0) &
                    // (elapsed > threshold), storing elapsed along the way. Example: timestamp
                    // 1000, now 1250, threshold 100 gives elapsed 250 and isOvertime true. A
                    // timestamp left at zero because its recording was skipped gives false
                    // whatever the elapsed value.
                    if ( logRecordKind == LogRecordKind.MethodSuccess && this.hasThresholdWarning )
                    {
                        executionTimeLocal = methodRootBlock.DefineLocalVariable(
                            this.Assets.Module.Cache.GetIntrinsic( IntrinsicType.Double ),
                            DebuggerSpecialNames.GetVariableSpecialName( "executionTime", DebuggerSpecialVariableKind.CodeWeaver ) );

                        this.timestampVariable!.EmitLoad( writer );
                        writer.EmitInstructionDouble( OpCodeNumber.Ldc_R8, 0.0 );
                        writer.EmitInstruction( OpCodeNumber.Cgt );
                        this.EmitGetExecutionTime( writer );
                        // Dup keeps the elapsed value on the stack for the threshold comparison
                        // while a copy is stored in executionTimeLocal for EmitWrite.
                        writer.EmitInstruction( OpCodeNumber.Dup );
                        writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, executionTimeLocal );

                        writer.EmitInstructionDouble( OpCodeNumber.Ldc_R8, this.Profile.ExecutionTimeThreshold );
                        writer.EmitInstruction( OpCodeNumber.Cgt );
                        writer.EmitInstruction( OpCodeNumber.And );

                        isOvertimeLocal = methodRootBlock.DefineLocalVariable(
                            this.Assets.Module.Cache.GetIntrinsic( IntrinsicType.Boolean ),
                            DebuggerSpecialNames.GetVariableSpecialName( "isOvertime", DebuggerSpecialVariableKind.CodeWeaver ) );
                        writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, isOvertimeLocal );
                    }

                    // Statically disabled means the level is None or the record kind was cleared
                    // from EnabledRecordKinds, for example by the constructor.
                    bool wasNotEnabledStatically = logLevel == LogLevel.None ||
                                                   (this.Profile.EnabledRecordKinds & logRecordKind) == 0;
                    bool skipToEnd = false;

                    // Defaults to the long-lived context, which may not exist yet; it is replaced
                    // below whenever this message opens a context.
                    ILocalStorage loggingBackendLocal = this.methodContextLocal!;

                    // The guarded block is still built when this kind is disabled but time
                    // tracking is on, because the entry advice must record the timestamp and the
                    // success advice must test for overtime.
                    if ( !wasNotEnabledStatically || this.trackExecutionTime )
                    {
                        InstructionBlock pdescBlock = tryBlock.AddChildBlock();
                        InstructionBlock logPdescBlock = tryBlock.AddChildBlock();
                        InstructionSequence continueSequence = afterBlock.AddInstructionSequence();

                        var categoryBuilder = this.GetCategoryBuilder();

                        // Reuses the status captured at entry; when there is none, a fresh status
                        // local is defined and filled now.
                        var localStatus = this.defaultStatusLocal;

                        if ( localStatus == null )
                        {
                            localStatus = adviseContext.Context.MethodMapping.DefineLocalStorage(
                                this.Assets.LoggingSourceLocalStateType,
                                methodRootBlock,
                                this.Profile.Name + "Status",
                                true );

                            categoryBuilder.EmitGetStatus(
                                writer,
                                this.Profile.AllowDynamicEnabling,
                                localStatus );
                        }

                        // Only the entry message shares its status with later advices and starts
                        // the timer, so the timer runs before any entry logging check.
                        if ( logRecordKind == LogRecordKind.MethodEntry )
                        {
                            this.defaultStatusLocal = localStatus;

                            if ( this.trackExecutionTime )
                            {
                                this.EmitStartTrackingTime( assets, methodRootBlock, currentBlock, writer, localStatus );
                            }
                        }

                        // If the kind is statically disabled and no overtime flag exists, nothing
                        // is logged; control falls through to the suspend-or-dispose call below.
                        if ( !wasNotEnabledStatically || isOvertimeLocal != null )
                        {
                            // The entry message queries the enabled state itself; later messages
                            // at the same level reuse defaultLoggingEnabledLocal.
                            if ( logRecordKind == LogRecordKind.MethodEntry && logLevel != LogLevel.None )
                            {
                                this.defaultLogLevel = logLevel;
                                this.defaultLoggingEnabledLocal =
                                    adviseContext.Context.MethodMapping.DefineLocalStorage(
                                        methodRootBlock.MethodBody.Module.Cache.GetIntrinsic( IntrinsicType.Boolean ),
                                        methodRootBlock,
                                        this.Profile.Name + "Enabled",
                                        true );

                                categoryBuilder.EmitGetIsEnabled(
                                    writer,
                                    logLevel,
                                    this.Profile.AllowDynamicEnabling,
                                    localStatus,
                                    true );
                            }
                            else if ( this.defaultLoggingEnabledLocal != null && logLevel == this.defaultLogLevel )
                            {
                                this.defaultLoggingEnabledLocal.EmitLoad( writer );
                            }
                            else if ( !wasNotEnabledStatically )
                            {
                                categoryBuilder.EmitGetIsEnabled(
                                    writer,
                                    logLevel,
                                    this.Profile.AllowDynamicEnabling,
                                    localStatus,
                                    true );
                            }

                            // Overtime logs only when the exception level is enabled. When the
                            // kind is also enabled normally, the two tests are ORed. Example:
                            // success kind disabled, overtime true, exception level enabled gives
                            // 1 and the message is logged.
                            if ( isOvertimeLocal != null )
                            {
                                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, isOvertimeLocal );
                                categoryBuilder.EmitGetIsEnabled( writer, this.Profile.ExceptionOptions.Level, this.Profile.AllowDynamicEnabling,
                                                                  localStatus, true );
                                writer.EmitInstruction( OpCodeNumber.And );

                                if ( !wasNotEnabledStatically )
                                {
                                    writer.EmitInstruction( OpCodeNumber.Or );
                                }
                            }

                            // A false result skips the whole try block and jumps straight to the
                            // join sequence in afterBlock.
                            writer.EmitBranchingInstruction( OpCodeNumber.Brfalse, continueSequence );

                            writer.DetachInstructionSequence();
                            writer.AttachInstructionSequence( pdescBlock.AddInstructionSequence() );

                            // Resuming an async method or an iterator restores the long-lived
                            // context when default logging is on; an iterator's success restores
                            // it conditionally.
                            if ( (logRecordKind == LogRecordKind.AsyncMethodResume || logRecordKind == LogRecordKind.IteratorMoveNext) &&
                                 this.defaultLoggingEnabled )
                            {
                                this.EmitRestoreContext( writer );
                            }
                            else if ( this.parent.stateMachineInfo.Kind == StateMachineKind.Enumerator &&
                                      logRecordKind == LogRecordKind.MethodSuccess )
                            {
                                this.EmitRestoreContext( writer, true );
                            }

                            // A context is opened for entry, resume and exception messages. It is
                            // also opened for success when entry is disabled or overtime is
                            // checked, and for yield, await or success in an advised state machine
                            // whose resume kinds are disabled. In each of these cases there may be
                            // no usable long-lived context yet.
                            if ( logRecordKind == LogRecordKind.MethodEntry || logRecordKind == LogRecordKind.AsyncMethodResume ||
                                 logRecordKind == LogRecordKind.MethodException ||
                                 (logRecordKind == LogRecordKind.MethodSuccess &&
                                  (this.Profile.EnabledRecordKinds & LogRecordKind.MethodEntry) == 0) ||
                                 (logRecordKind == LogRecordKind.MethodSuccess && this.hasThresholdWarning) ||
                                 ((logRecordKind & (LogRecordKind.IteratorYield | LogRecordKind.AsyncMethodAwait |
                                                    LogRecordKind.MethodSuccess)) != 0 &&
                                  this.parent.stateMachineInfo.IsSemanticallyAdvisedByDiagnostics() &&
                                  (this.Profile.EnabledRecordKinds &
                                   (LogRecordKind.IteratorMoveNext | LogRecordKind.AsyncMethodResume)) == 0) )
                            {
                                this.EmitCreateLogMemberInfo( writer, methodRootBlock, localStatus );
                                // Exception and overtime-success messages get an ephemeral context
                                // instead of creating or replacing the long-lived one.
                                var useEphemeralContext = logRecordKind == LogRecordKind.MethodException ||
                                                          (this.hasThresholdWarning &&
                                                           logRecordKind == LogRecordKind.MethodSuccess);

                                loggingBackendLocal = this.EmitSetContextVariable(
                                    writer,
                                    methodRootBlock,
                                    useEphemeralContext );

                                if ( this.defaultLoggingEnabledLocal != null )
                                {
                                    // Marks the default level as enabled once a context exists, so
                                    // later same-level messages load true without querying again.
                                    this.defaultLoggingEnabledLocal.EmitStore( writer, ( w ) => w.EmitInstruction( OpCodeNumber.Ldc_I4_1 ) );
                                }
                            }

                            // For awaits, the current and awaited tasks are attached to the async
                            // context before the record is written.
                            if ( this.Profile.IncludeAwaitedTask && logRecordKind == LogRecordKind.AsyncMethodAwait )
                            {
                                this.EmitSetCurrentTask( writer );
                                this.EmitSetAwaitedTask( writer );
                            }

                            var executionTimeMode = ExecutionTimeMode.None;

                            // Chooses how EmitWrite reports elapsed time. IncludeExecutionTime
                            // always reports it. With only a threshold, it is reported when
                            // overtime, unconditionally if success records are disabled, since the
                            // overtime test alone then gates this block.
                            if ( logRecordKind == LogRecordKind.MethodSuccess || logRecordKind == LogRecordKind.MethodException )
                            {
                                if ( this.Profile.IncludeExecutionTime )
                                {
                                    executionTimeMode = ExecutionTimeMode.Always;
                                }
                                else if ( isOvertimeLocal != null )
                                {
                                    if ( (this.Profile.EnabledRecordKinds & LogRecordKind.MethodSuccess) != 0 )
                                    {
                                        executionTimeMode = ExecutionTimeMode.WhenOvertime;
                                    }
                                    else
                                    {
                                        executionTimeMode = ExecutionTimeMode.WhenOvertimeNoSuccess;
                                    }
                                }
                            }

                            // The record kind given to the logger can differ from the advice kind;
                            // the control flow keeps using logRecordKind.
                            LogRecordKind userLogRecordKind = logRecordKind;

                            if ( this.parent.stateMachineInfo.Kind == StateMachineKind.Enumerator &&
                                 logRecordKind == LogRecordKind.MethodEntry )
                            {
                                // the entry of an iterator is logged as a MoveNext
                                userLogRecordKind = LogRecordKind.IteratorMoveNext;
                            }

                            // ReSharper disable AccessToModifiedClosure

                            this.EmitCreateLogRecordInfo(
                                writer,
                                this.recordInfoLocal,
                                w =>
                                {
                                    // The record kind is chosen at run time. An overtime success
                                    // is recorded as MethodOvertime; otherwise it stays
                                    // MethodSuccess.
                                    if ( userLogRecordKind == LogRecordKind.MethodSuccess && isOvertimeLocal != null )
                                    {
                                        w.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, isOvertimeLocal );

                                        var callBranch =
                                            w.CurrentInstructionSequence.ParentInstructionBlock.AddInstructionSequence(
                                                null, NodePosition.After, w.CurrentInstructionSequence );

                                        var skipBranch =
                                            w.CurrentInstructionSequence.ParentInstructionBlock.AddInstructionSequence( null,
                                                                                                                         NodePosition
                                                                                                                             .After,
                                                                                                                         callBranch );

                                        // Brtrue on the overtime flag jumps to callBranch, which
                                        // pushes MethodOvertime. The fall-through pushes
                                        // MethodSuccess and jumps past it, so exactly one constant
                                        // reaches the call.
                                        w.EmitBranchingInstruction( OpCodeNumber.Brtrue, callBranch );
                                        w.EmitInstructionInt32( OpCodeNumber.Ldc_I4, (int) LogRecordKind.MethodSuccess );
                                        w.EmitBranchingInstruction( OpCodeNumber.Br, skipBranch );

                                        w.DetachInstructionSequence();
                                        w.AttachInstructionSequence( callBranch );
                                        // set the overtime record kind when it's overtime
                                        w.EmitInstructionInt32( OpCodeNumber.Ldc_I4, (int) LogRecordKind.MethodOvertime );

                                        w.DetachInstructionSequence();
                                        w.AttachInstructionSequence( skipBranch );
                                    }
                                    else
                                    {
                                        w.EmitInstructionInt32( OpCodeNumber.Ldc_I4, (int) userLogRecordKind );
                                    }
                                },
                                w =>
                                {
                                    // Without an overtime flag the options are fixed: exception
                                    // options for exceptions, default options otherwise. With the
                                    // flag, overtime picks exception options at run time and
                                    // anything else picks default options.
                                    if ( isOvertimeLocal == null )
                                    {
                                        w.EmitInstructionField( OpCodeNumber.Ldsfld, profileField );

                                        w.EmitInstructionMethod(
                                            OpCodeNumber.Call,
                                            logRecordKind == LogRecordKind.MethodException
                                                ? assets.LoggingProfileExceptionOptionsGetter
                                                : assets.LoggingProfileDefaultOptionsGetter );
                                    }
                                    else
                                    {
                                        var callBranch =
                                            writer.CurrentInstructionSequence.ParentInstructionBlock.AddInstructionSequence(
                                                null, NodePosition.After, writer.CurrentInstructionSequence );

                                        var skipBranch =
                                            writer.CurrentInstructionSequence.ParentInstructionBlock.AddInstructionSequence( null,
                                                                                                                             NodePosition
                                                                                                                                 .After,
                                                                                                                             callBranch );

                                        w.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, isOvertimeLocal );
                                        w.EmitBranchingInstruction( OpCodeNumber.Brtrue, callBranch );

                                        w.EmitInstructionField( OpCodeNumber.Ldsfld, profileField );

                                        w.EmitInstructionMethod(
                                            OpCodeNumber.Call,
                                            assets.LoggingProfileDefaultOptionsGetter );

                                        w.EmitBranchingInstruction( OpCodeNumber.Br, skipBranch );

                                        w.DetachInstructionSequence();
                                        w.AttachInstructionSequence( callBranch );
                                        w.EmitInstructionField( OpCodeNumber.Ldsfld, profileField );

                                        w.EmitInstructionMethod(
                                            OpCodeNumber.Call,
                                            assets.LoggingProfileExceptionOptionsGetter );

                                        w.DetachInstructionSequence();
                                        w.AttachInstructionSequence( skipBranch );
                                    }
                                } );

                            // ReSharper restore AccessToModifiedClosure

                            this.EmitLog(
                                writer, logPdescBlock, logRecordKind, this.recordInfoLocal, loggingBackendLocal, exceptionVariable,
                                logOptions, true, ref this.recordBuilderVariable, executionTimeMode, isOvertimeLocal, executionTimeLocal );

                            // Leave is required to exit a protected block; it jumps to the same
                            // join sequence used by the skip branch.
                            writer.EmitBranchingInstruction( OpCodeNumber.Leave, continueSequence );

                            writer.DetachInstructionSequence();

                            // The catch handler can be attached only after the try body has been
                            // written and the writer detached.
                            this.EmitCatchBlock( tryBlock, continueSequence, writer, categoryBuilder );

                            // The hidden sequence point and Nop give the join sequence a
                            // non-empty, debugger-invisible target for both the leave and the skip
                            // branch.
                            writer.AttachInstructionSequence( continueSequence );
                            writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
                            writer.EmitInstruction( OpCodeNumber.Nop );

                            // Having written a full log block, the suspend-or-dispose call below
                            // is not emitted for this message.
                            skipToEnd = true;
                        }
                    }

                    // emit suspension or disposal if not emitting logs
                    if ( !skipToEnd )
                    {
                        // Reached when no log was written, including when the kind is statically
                        // disabled and only timing code, or nothing, was emitted;
                        // loggingBackendLocal is then still the long-lived context.
                        this.EmitCallSuspendOrDispose( writer, logRecordKind, loggingBackendLocal, true );
                    }

                    // Keeps the current sequence from being empty when no instruction was emitted
                    // into it.
                    if ( writer.CurrentInstructionSequence.IsEmpty )
                    {
                        writer.EmitInstruction( OpCodeNumber.Nop );
                    }

                    writer.DetachInstructionSequence();
                }

                /// <summary>
                /// Defines the timestamp local and stores the current timestamp in it. When only a
                /// threshold is set, the store is skipped unless Warning is enabled at run time,
                /// leaving the timestamp unrecorded so the overtime test in EmitMessage yields
                /// false.
                /// </summary>
                private void EmitStartTrackingTime( LoggingAspectTransformationBase.LoggingAssets assets,
                                                    InstructionBlock methodRootBlock, InstructionBlock currentBlock,
                                                    InstructionWriter writer, ILocalStorage statusLocal )
                {
                    this.timestampVariable = this.TransformationContext.MethodMapping.DefineLocalStorage(
                        assets.Module.Cache.GetIntrinsic( IntrinsicType.Double ), methodRootBlock, "timestamp",
                        true );

                    var categoryBuilder = this.GetCategoryBuilder();

                    // Appended to currentBlock so that code emitted after the timer, including the
                    // entry log check, continues in the same block past the optional skip.
                    var continueSequence = currentBlock.AddInstructionSequence();

                    if ( this.hasThresholdWarning && !this.Profile.IncludeExecutionTime )
                    {
                        categoryBuilder.EmitGetIsEnabled( writer, LogLevel.Warning, this.Profile.AllowDynamicEnabling, statusLocal, true );
                        writer.EmitBranchingInstruction( OpCodeNumber.Brfalse, continueSequence );
                    }

                    // IncludeExecutionTime bypasses the Warning check, so the timestamp is always
                    // recorded in that case.
                    this.timestampVariable.EmitStore( writer, ( w ) => w.EmitInstructionMethod( OpCodeNumber.Call, assets.LoggingServicesTimestampGetter ) );

                    writer.DetachInstructionSequence();

                    writer.AttachInstructionSequence( continueSequence );
                }

                /// <summary>
                /// Fills the record builder. It writes the method context and, for exceptions, the
                /// exception, then the execution time according to executionTimeMode, and finally
                /// completes the record.
                /// </summary>
                protected override void EmitWrite(
                    InstructionWriter writer, LocalVariableSymbol recordBuilderVariable, LogRecordKind logRecordKind,
                    LoggingOptions logOptions,
                    LocalVariableSymbol? exceptionVariable,
                    ExecutionTimeMode executionTimeMode,
                    LocalVariableSymbol? isOvertimeLocal,
                    LocalVariableSymbol? executionTimeLocal )
                {
                    var assets = this.Transformation.Assets;

                    var methodContextFormatter = new MethodContextFormatter(
                        this.TransformationContext,
                        assets,
                        this.parent.originalTargetElement,
                        this.parent.stateMachineInfo.Kind,
                        recordBuilderVariable,
                        writer,
                        this.parent.parent.compilerAdapterService );

                    // Method details are written for entry and exception, for an overtime-checked
                    // success, and for every kind when entry records are disabled, since no
                    // earlier entry record carried them.
                    var logLines = logRecordKind == LogRecordKind.MethodEntry || logRecordKind == LogRecordKind.MethodException
                                   || (logRecordKind == LogRecordKind.MethodSuccess && this.hasThresholdWarning)
                                   || (this.Profile.EnabledRecordKinds & LogRecordKind.MethodEntry) == 0;

                    methodContextFormatter.WriteMethodContext( logOptions, logRecordKind, logLines );

                    if ( logRecordKind == LogRecordKind.MethodException )
                    {
                        methodContextFormatter.WriteException( exceptionVariable );
                    }

                    switch ( executionTimeMode )
                    {
                        case ExecutionTimeMode.Always:
                            {
                                // Always record the execution time.
                                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, recordBuilderVariable );

                                // With an overtime flag, the elapsed value and flag computed in
                                // EmitMessage are reused. Otherwise elapsed time is computed now
                                // and passed with a false (0) overtime flag.
                                if ( isOvertimeLocal != null )
                                {
                                    writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, executionTimeLocal );
                                    writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, isOvertimeLocal );
                                }
                                else
                                {
                                    this.EmitGetExecutionTime( writer );
                                    writer.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
                                }

                                writer.EmitInstructionMethod( OpCodeNumber.Callvirt, assets.SetExecutionTimeMethod );
                            }

                            break;

                        // Sets the execution time only when the overtime flag is true; a false
                        // flag branches over the call to pdescBlock, where writing continues.
                        case ExecutionTimeMode.WhenOvertime:
                            {
                                var pdescBlock = writer.CurrentInstructionSequence.ParentInstructionBlock.AddInstructionSequence();

                                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, isOvertimeLocal );
                                writer.EmitBranchingInstruction( OpCodeNumber.Brfalse, pdescBlock );

                                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, recordBuilderVariable );
                                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, executionTimeLocal );
                                writer.EmitInstruction( OpCodeNumber.Ldc_I4_1 );
                                writer.EmitInstructionMethod( OpCodeNumber.Callvirt, assets.SetExecutionTimeMethod );

                                writer.DetachInstructionSequence();
                                writer.AttachInstructionSequence( pdescBlock );
                            }

                            break;

                        // The flag is not tested: this mode is chosen only for a success message
                        // whose kind is disabled, so reaching this code already means the overtime
                        // test passed, and true is passed directly.
                        case ExecutionTimeMode.WhenOvertimeNoSuccess:
                            {
                                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, recordBuilderVariable );
                                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, executionTimeLocal );
                                writer.EmitInstruction( OpCodeNumber.Ldc_I4_1 );
                                writer.EmitInstructionMethod( OpCodeNumber.Callvirt, assets.SetExecutionTimeMethod );
                            }

                            break;
                    }

                    // Complete the record.
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, recordBuilderVariable );
                    writer.EmitInstructionMethod( OpCodeNumber.Callvirt, assets.RecordBuilderCompleteMethod );
                }

                /// <summary>
                /// Pushes the current timestamp minus the stored start as a double. Example: start
                /// 1000, now 1250 gives 250. It needs timestampVariable to have been defined by the
                /// entry advice.
                /// </summary>
                private void EmitGetExecutionTime( InstructionWriter w )
                {
                    w.EmitInstructionMethod( OpCodeNumber.Call, this.Assets.LoggingServicesTimestampGetter );
                    this.timestampVariable!.EmitLoad( w );
                    w.EmitInstruction( OpCodeNumber.Sub );
                }

                /// <summary>
                /// Pushes the long-lived context and calls its resume method: a static-style Call
                /// of the conditional variant, or a Callvirt of the plain one.
                /// </summary>
                private void EmitRestoreContext( InstructionWriter writer, bool conditional = false )
                {
                    var assets = this.parent.parent.Assets;
                    this.methodContextLocal!.EmitLoad( writer );

                    if ( conditional )
                    {
                        writer.EmitInstructionMethod( OpCodeNumber.Call, assets.ResumeConditionalMethod );
                    }
                    else
                    {
                        writer.EmitInstructionMethod( OpCodeNumber.Callvirt, assets.ResumeMethod );
                    }
                }

                /// <summary>
                /// Pushes the context, then the address of the state machine's method builder
                /// field, and calls the builder's Task getter before passing the task to the
                /// context's task setter. Generic and non-generic task builders are handled. For
                /// any other builder type the method returns before pushing anything, so the stack
                /// stays balanced.
                /// </summary>
                private void EmitSetCurrentTask( InstructionWriter writer )
                {
                    var helper = this.parent.stateMachineInfo.AsyncMethodBuilderField!.FieldType;

                    if ( helper.GetTypeDefinition().Equals( this.Assets.GenericAsyncTaskMethodBuilderType ) )
                    {
                        this.methodContextLocal!.EmitLoad( writer );
                        writer.EmitInstruction( OpCodeNumber.Ldarg_0 );

                        writer.EmitInstructionField(
                            OpCodeNumber.Ldflda,
                            this.parent.stateMachineInfo.AsyncMethodBuilderField.GetCanonicalGenericInstance() );

                        writer.EmitInstructionMethod(
                            OpCodeNumber.Call,
                            this.Assets.GenericAsyncTaskMethodBuilderGetTaskMethod.GetGenericInstance(
                                helper.GetGenericContext() ) );
                    }
                    else if ( helper.GetTypeDefinition().Equals( this.Assets.AsyncTaskMethodBuilderType ) )
                    {
                        this.methodContextLocal!.EmitLoad( writer );
                        writer.EmitInstruction( OpCodeNumber.Ldarg_0 );

                        writer.EmitInstructionField(
                            OpCodeNumber.Ldflda,
                            this.parent.stateMachineInfo.AsyncMethodBuilderField.GetCanonicalGenericInstance() );

                        writer.EmitInstructionMethod( OpCodeNumber.Call, this.Assets.AsyncTaskMethodBuilderGetTaskMethod );
                    }
                    else
                    {
                        return;
                    }

                    // The setter is generic; its canonical instance is used for whichever builder
                    // branch pushed the task.
                    writer.EmitInstructionMethod( OpCodeNumber.Call, ((IGenericMethodDefinition) this.Assets.AsyncContextTaskSetter).GetCanonicalGenericInstance() );
                }

                /// <summary>
                /// Passes the context, the awaited task and the awaited method to the context. Null
                /// is pushed for whichever awaited variable the state machine does not provide, so
                /// the call always receives three arguments.
                /// </summary>
                private void EmitSetAwaitedTask( InstructionWriter writer )
                {
                    this.methodContextLocal!.EmitLoad( writer );

                    if ( this.TransformationContext.StateMachine.AwaitedTaskVariable != null )
                    {
                        writer.EmitInstructionLocalVariable(
                            OpCodeNumber.Ldloc,
                            this.TransformationContext.StateMachine.AwaitedTaskVariable );
                    }
                    else
                    {
                        writer.EmitInstruction( OpCodeNumber.Ldnull );
                    }

                    if ( this.TransformationContext.StateMachine.AwaitedMethodVariable != null )
                    {
                        writer.EmitInstructionLocalVariable(
                            OpCodeNumber.Ldloc,
                            this.TransformationContext.StateMachine.AwaitedMethodVariable );
                    }
                    else
                    {
                        writer.EmitInstruction( OpCodeNumber.Ldnull );
                    }

                    writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.parent.Assets.AsyncContextSetAwaitedTaskMethod );
                }

                /// <summary>
                /// After the exception message, a separate child block rethrows, so the wrapped
                /// method still propagates the original exception after logging it.
                /// </summary>
                void IMethodBodyWrappingAdvices.ImplementOnExceptionAdvice( MethodBodyWrappingAdviseContext adviseContext )
                {
                    this.EmitMessage( adviseContext, this.Profile.ExceptionOptions.Level, LogRecordKind.MethodException,
                                      this.Profile.ExceptionOptions );

                    var rethrowBlock = adviseContext.InstructionBlock.AddChildBlock().AddInstructionSequence();
                    adviseContext.InstructionWriter.AttachInstructionSequence( rethrowBlock );
                    adviseContext.InstructionWriter.EmitInstruction( OpCodeNumber.Rethrow );
                    adviseContext.InstructionWriter.DetachInstructionSequence();
                }

                /// <summary>
                /// Filter and exit advices are not requested: HasOnExitAdvice is false and
                /// ExceptionFilterAdviceTypes is left unset by the constructor, so these throw if
                /// ever called.
                /// </summary>
                void IMethodBodyWrappingAdvices.ImplementOnExceptionFilterAdvice( MethodBodyWrappingAdviseContext adviseContext )
                {
                    throw new NotSupportedException();
                }

                void IMethodBodyWrappingAdvices.ImplementOnExitAdvice( MethodBodyWrappingAdviseContext adviseContext )
                {
                    throw new NotSupportedException();
                }

                /// <summary>
                /// Used both for normal success logging and for the overtime check, depending on
                /// what the constructor enabled.
                /// </summary>
                void IMethodBodyWrappingAdvices.ImplementOnSuccessAdvice( MethodBodyWrappingAdviseContext adviseContext )
                {
                    this.EmitMessage( adviseContext, this.Profile.DefaultOptions.Level, LogRecordKind.MethodSuccess, this.Profile.DefaultOptions );
                }

                void IMethodBodyWrappingAdvices.ImplementOnEntryAdvice( MethodBodyWrappingAdviseContext adviseContext )
                {
                    this.EmitMessage( adviseContext, this.Profile.DefaultOptions.Level, LogRecordKind.MethodEntry, this.Profile.DefaultOptions );
                }

                /// <summary>
                /// A yield is logged as IteratorYield in iterators and as AsyncMethodAwait
                /// otherwise, at the default level.
                /// </summary>
                void IStateMachineWrappingAdvices.ImplementOnYieldAdvice( MethodBodyWrappingAdviseContext adviseContext )
                {
                    var recordKind = this.parent.stateMachineInfo.Kind == StateMachineKind.Enumerator
                                         ? LogRecordKind.IteratorYield
                                         : LogRecordKind.AsyncMethodAwait;

                    this.EmitMessage( adviseContext, this.Profile.DefaultOptions.Level, recordKind, this.Profile.DefaultOptions );
                }

                /// <summary>
                /// A resume is logged as IteratorMoveNext in iterators and as AsyncMethodResume
                /// otherwise; EmitMessage restores the long-lived context for these kinds.
                /// </summary>
                void IStateMachineWrappingAdvices.ImplementOnResumeAdvice( MethodBodyWrappingAdviseContext adviseContext )
                {
                    var recordKind = this.parent.stateMachineInfo.Kind == StateMachineKind.Enumerator
                                         ? LogRecordKind.IteratorMoveNext
                                         : LogRecordKind.AsyncMethodResume;

                    this.EmitMessage( adviseContext, this.Profile.DefaultOptions.Level, recordKind, this.Profile.DefaultOptions );
                }

                /// <summary>
                /// These get-only properties are set only in the constructor, from the profile
                /// levels and the timing flags, and tell the wrapping framework which advices to
                /// request.
                /// </summary>
                public ITypeSignature[] ExceptionAdviceTypes { get; }

                public ITypeSignature[]? ExceptionFilterAdviceTypes { get; }

                public bool HasOnExitAdvice { get; }

                public bool HasOnSuccessAdvice { get; }

                public bool HasOnEntryAdvice { get; }

                public bool HasOnYieldAdvice { get; }

                public bool HasOnResumeAdvice { get; }
            }
        }
    }
}
