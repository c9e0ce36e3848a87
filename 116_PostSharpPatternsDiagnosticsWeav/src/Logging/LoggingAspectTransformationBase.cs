/*
 * Weaves logging calls into method bodies. A base method-body transformation holds state shared
 * across the module, and a nested per-target helper emits the IL. LoggingAssets resolves the
 * runtime logging types and method overloads that the emitted instructions call.
 * RecordIdGeneratorImpl hands out 64-bit record ids whose upper half carries an assembly id.
 * EmitLog reads the member-info local, so EmitCreateLogMemberInfo must run first for a target.
 * EmitLog then fetches a record builder from the logging context, hands the writes to the abstract
 * EmitWrite, and can suspend or dispose the context.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using PostSharp.Extensibility;
using PostSharp.Patterns.Common.Utilities;
using PostSharp.Patterns.Diagnostics.Backends;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Patterns.Diagnostics.Weaver.Logging
{
    /// <summary>
    /// Base transformation that gives every logging implementation the same assets, record id
    /// generator, category builder dictionary and message location resolver.
    /// </summary>
    internal abstract class LoggingAspectTransformationBase : MethodBodyTransformation
    {
        /// <summary>
        /// Resolved references to the logging runtime in the module being woven. Nested
        /// implementations read it through their own Assets field.
        /// </summary>
        internal readonly LoggingAssets Assets;
        /// <summary>
        /// Category builders keyed by "role:typeName". GetCategoryBuilder fills it lazily and
        /// reuses entries.
        /// </summary>
        private readonly Dictionary<string, CategoryBuilder> categoryBuilders;
        /// <summary>
        /// Supplies the source file, line and column that EmitCreateLogMemberInfo embeds when the
        /// profile asks for source line info.
        /// </summary>
        private readonly IMessageLocationResolver messageLocationResolver;

        /// <summary>
        /// Source of the constant record ids that EmitCreateLogRecordInfo bakes into the IL.
        /// </summary>
        internal readonly RecordIdGeneratorImpl RecordIdGenerator;

        protected LoggingAspectTransformationBase(AspectWeaver aspectWeaver) : base(aspectWeaver)
        {
            // Assets and the id generator come from the module cache, which builds them with the
            // given factory. This keeps type and method lookups out of each new transformation.
            this.Assets = aspectWeaver.Module.Cache.GetModuleItem( module => new LoggingAssets( module ) );
            this.RecordIdGenerator = this.AspectWeaver.Module.Cache.GetModuleItem(module => new RecordIdGeneratorImpl(module));
            // The dictionary is also taken from the module cache rather than created here. That
            // lets it be shared through the cache instead of being owned by this instance.
            this.categoryBuilders = aspectWeaver.Module.Cache.GetItem(() => new Dictionary<string, CategoryBuilder>());
            this.messageLocationResolver = this.AspectInfrastructureTask.Project.GetService<IMessageLocationResolver>(true);
        }

        
        /// <summary>
        /// Produces 64-bit record ids: the assembly id sits in the upper 32 bits and a running
        /// counter in the lower 32 bits.
        /// </summary>
        internal sealed class RecordIdGeneratorImpl
        {
            /// <summary>
            /// Holds the last id handed out; it starts at the bare assembly prefix.
            /// </summary>
            private long recordId;

            public RecordIdGeneratorImpl( ModuleDeclaration module )
            {
                // The cast to long comes before the shift, so the shift happens in 64 bits. For
                // example, an assembly id of 5 gives a start value of 5 << 32 = 21474836480.
                this.recordId = (long)ImplementationNameGenerator.GetAssemblyId(module) << 32;
            }

            /// <summary>
            /// Increments before returning, so the prefix itself is never returned. With the start
            /// value above, the first call returns 21474836481 and the second returns 21474836482.
            /// </summary>
            public long GetNextId()
            {
                this.recordId++;
                return this.recordId;
            }

        }

        /// <summary>
        /// Resolves, against one module, every runtime type and method that the woven logging code
        /// calls. Fields are filled once in the constructor and are read-only afterwards.
        /// </summary>
        internal sealed class LoggingAssets
        {
            public readonly ModuleDeclaration Module;
            public readonly INamedType LoggingAbstractSourceType;
            public readonly INamedType LoggingContextType;
            public readonly INamedType AsyncLoggingContextType;
            public readonly INamedType SyncLoggingContextType;
            public readonly INamedType EnumeratorLoggingContextType;
            public readonly INamedType LogRecordBuilderType;
            /// <summary>
            /// Kept as a signature so emitting code can refer to the long? type in this module.
            /// </summary>
            public readonly ITypeSignature NullableLongType;
            public readonly ITypeSignature SecureStringType;
            public readonly INamedType NotLoggedAttributeType;
            public readonly IMethod LoggingProfileGetSourceMethod;
            public readonly IMethod LoggingProfileBackendGetter;            
            public readonly IMethod LoggingAbstractSourceIsEnabledMethod;
            public readonly IMethod LoggingAbstractSourceGetStatusMethod;
            public readonly IMethod LoggingAbstractSourceStaticStatusGetter;
            public readonly IMethod LoggingBackendCurrentContextGetter;
            public readonly IMethod LoggingBackendOpenAsyncContextMethod;
            public readonly IMethod LoggingBackendOpenSyncContextMethod;
            public readonly IMethod LoggingBackendOpenEphemeralContextMethod;
            public readonly IMethod LoggingBackendOpenEnumeratorContextMethod;
            public readonly IMethod AsyncContextTaskSetter;
            public readonly IMethod GetRecordBuilderMethod;
            public readonly IGenericMethodDefinition SetThisMethod;
            public readonly IGenericMethodDefinition SetParameterMethod;
            public readonly IGenericMethodDefinition SetParameterWithFormatterMethod;
            public readonly IGenericMethodDefinition SetReturnValueMethod;
            public readonly IGenericMethodDefinition SetReturnValueWithFormatterMethod;
            public readonly IMethod SetExceptionMethod;
            public readonly IMethod SetExecutionTimeMethod;
            public readonly IMethod RecordBuilderCompleteMethod;
            public readonly IMethod SuspendMethod;
            public readonly IMethod ResumeMethod;
            public readonly IMethod ResumeConditionalMethod;
            public readonly IMethod LoggingContextDisposeMethod;
            public readonly IMethod AsyncContextSetAwaitedTaskMethod;
            public readonly IGenericMethodDefinition OutFormatterInstanceGetter;
            public readonly IGenericMethodDefinition HiddenFormatterInstanceGetter;
            public readonly IGenericMethodDefinition AreEqual2Method;
            public readonly IGenericMethodDefinition AreEqual3Method;
            public readonly INamedType AsyncTaskMethodBuilderType;
            public readonly INamedType GenericAsyncTaskMethodBuilderType;
            public readonly IMethod AsyncTaskMethodBuilderGetTaskMethod;
            public readonly IGenericMethodDefinition GenericAsyncTaskMethodBuilderGetTaskMethod;
            public readonly INamedType LogMemberInfoType;
            public readonly IMethod LogMemberInfoConstructor;
            public readonly IMethod LogMemberInfoConstructorWithLineInfo;
            public readonly INamedType LogRecordInfoType;
            public readonly IMethod LogRecordInfoConstructor;
            public readonly IMethod LoggingProfileDefaultOptionsGetter;
            public readonly IMethod LoggingProfileExceptionOptionsGetter;
            public readonly IMethod LoggingServicesTimestampGetter;
            public readonly ITypeSignature ExceptionType;
            public readonly IMethod OnInternalExceptionMethod;
            public readonly INamedType RefStructSurrogateType;
            public readonly IMethod RefStructSurrogateConstructor;
            public readonly INamedType LoggingSourceLocalStateType;
            public readonly IMethod LoggingSourceLocalStateIsEnabledMethod;
            public readonly IMethod LoggingSourceLocalStateSourceGetter;

            /// <summary>
            /// Several overloads are chosen by parameter count or by a predicate on their
            /// parameters. Where counts are used, a signature change in the runtime library would
            /// make the lookup pick a different overload or none.
            /// </summary>
            public LoggingAssets(ModuleDeclaration module)
            {
                this.Module = module;
                
                this.ExceptionType = module.FindType(typeof(Exception));
                // Most casts to INamedType assume that FindType returns a named type for these
                // runtime classes.
                this.LoggingAbstractSourceType = (INamedType) module.FindType( typeof( LoggingAbstractSource ) );
                this.LoggingAbstractSourceIsEnabledMethod = module.FindMethod(this.LoggingAbstractSourceType, "IsEnabled");
                this.LoggingAbstractSourceGetStatusMethod = module.FindMethod(this.LoggingAbstractSourceType, "GetLocalState");
                this.LoggingAbstractSourceStaticStatusGetter = module.FindMethod(this.LoggingAbstractSourceType, "get_DefaultState");
                this.LoggingContextType = (INamedType) module.FindType( typeof( LoggingContext ) );
                this.AsyncLoggingContextType = (INamedType) module.FindType(typeof(AsyncMethodLoggingContext));
                this.SyncLoggingContextType = (INamedType)module.FindType(typeof(SyncLoggingContext));
                this.EnumeratorLoggingContextType = (INamedType)module.FindType(typeof(IteratorLoggingContext));
                this.LogRecordBuilderType = (INamedType) module.FindType( typeof( LogRecordBuilder ) );
                this.NullableLongType = module.FindType(typeof( long? ) );
                INamedType loggingServicesType = (INamedType)module.FindType(typeof(LoggingServices));
                this.LoggingServicesTimestampGetter =
                    module.FindMethod(loggingServicesType, "get_CurrentTimestamp");
                this.SecureStringType = module.FindType(typeof(SecureString));

                INamedType loggingBackendType = (INamedType)module.FindType(typeof(LoggingBackend));
                this.LoggingBackendCurrentContextGetter = module.FindMethod(loggingBackendType, "get_CurrentContext" );
                this.LoggingBackendOpenAsyncContextMethod = module.FindMethod(loggingBackendType, "OpenAsyncContext" );
                this.LoggingBackendOpenSyncContextMethod = module.FindMethod( loggingBackendType, "OpenSyncContext" );
                // Among the OpenEphemeralContext overloads, only the one whose first parameter is
                // by-reference is taken.
                this.LoggingBackendOpenEphemeralContextMethod = module.FindMethod(loggingBackendType, "OpenEphemeralContext", m => m.Parameters[0].ParameterType.IsByRef());
                this.LoggingBackendOpenEnumeratorContextMethod = module.FindMethod( loggingBackendType, "OpenIteratorContext" );
                this.NotLoggedAttributeType = (INamedType) module.FindType( typeof( NotLoggedAttribute ) );
                this.LogMemberInfoType = (INamedType)module.FindType(typeof(LogMemberInfo));
                // Six-argument constructor with a by-reference second parameter. It matches the
                // six values EmitCreateLogMemberInfo pushes, the second being the address of the
                // status local.
                this.LogMemberInfoConstructor =
                    module.FindMethod(this.LogMemberInfoType, ".ctor", m => m.Parameters.Count == 6 && m.Parameters[1].ParameterType.IsByRef());
                // Nine-argument variant: the same six arguments plus file, start line and start
                // column, used when source line info is available.
                this.LogMemberInfoConstructorWithLineInfo = module.FindMethod(this.LogMemberInfoType, ".ctor",
                    m => m.Parameters.Count == 9 && m.Parameters[1].ParameterType.IsByRef());
                this.LogRecordInfoType = (INamedType)module.FindType(typeof(LogRecordInfo));
                // The three-argument LogRecordInfo constructor receives the record kind, options
                // and record id pushed by EmitCreateLogRecordInfo.
                this.LogRecordInfoConstructor = module.FindMethod(this.LogRecordInfoType, ".ctor", 3);
                INamedType logConfigurationType = (INamedType)module.FindType(typeof(LoggingProfile));
                this.LoggingProfileGetSourceMethod = module.FindMethod(logConfigurationType, "GetAbstractSource");
                this.LoggingProfileBackendGetter = module.FindMethod(logConfigurationType, "get_Backend" );
                this.GetRecordBuilderMethod = module.FindMethod( this.LoggingContextType, "GetRecordBuilder" );
                this.LoggingContextDisposeMethod = module.FindMethod( this.LoggingContextType, "Dispose", 0 );
                // SetThis is taken by its single-parameter arity, as a generic definition that
                // GetGenericMethod later instantiates for a concrete type.
                this.SetThisMethod = module.FindMethod( this.LogRecordBuilderType, "SetThis", 1 );
                this.SetExceptionMethod = module.FindMethod( this.LogRecordBuilderType, "SetException" );
                this.SetExecutionTimeMethod = module.FindMethod(this.LogRecordBuilderType, "SetExecutionTime");
                // Arity separates the plain overloads from the ones with an extra formatter
                // argument: SetParameter has 5 versus 6 parameters, and SetReturnValue below has 4
                // versus 5.
                this.SetParameterMethod = module.FindMethod( this.LogRecordBuilderType, "SetParameter", 5 );
                this.SetParameterWithFormatterMethod = module.FindMethod(this.LogRecordBuilderType, "SetParameter", 6);
                this.SetReturnValueMethod = module.FindMethod( this.LogRecordBuilderType, "SetReturnValue", 4 );
                this.SetReturnValueWithFormatterMethod = module.FindMethod(this.LogRecordBuilderType, "SetReturnValue", 5);
                this.RecordBuilderCompleteMethod = module.FindMethod( this.LogRecordBuilderType, "Complete" );
                INamedType suspendableContextType = (INamedType) module.FindType( typeof( SuspendableLoggingContext ) );
                this.SuspendMethod = module.FindMethod( suspendableContextType, "Suspend" );
                this.ResumeMethod = module.FindMethod(suspendableContextType, "Resume");
                this.ResumeConditionalMethod = module.FindMethod(suspendableContextType, "ResumeConditional");
                this.AsyncContextSetAwaitedTaskMethod = module.FindMethod( this.AsyncLoggingContextType, "SetAwaitedTask" );
                this.AsyncContextTaskSetter = module.FindMethod( this.AsyncLoggingContextType, "set_Task" );
                this.LoggingContextDisposeMethod = module.FindMethod( this.LoggingContextType, "Dispose", 0 );
                this.OutFormatterInstanceGetter = module.FindMethod( (INamedType) module.FindType( typeof( OutFormatter<> ) ), "get_Instance");
                this.HiddenFormatterInstanceGetter = module.FindMethod( (INamedType) module.FindType( typeof( HiddenFormatter<> ) ), "get_Instance");
                // The two- and three-argument AreEqual overloads of FieldValueComparer are kept
                // apart as separate generic definitions.
                this.AreEqual2Method = module.FindMethod( (INamedType) module.FindType(typeof(FieldValueComparer)), "AreEqual", 2);
                this.AreEqual3Method = module.FindMethod( (INamedType) module.FindType(typeof(FieldValueComparer)), "AreEqual", 3);
                // Looked up with DontThrowException, so this type can be null when it cannot be
                // bound in the module.
                this.AsyncTaskMethodBuilderType = (INamedType)module.FindType(typeof(AsyncTaskMethodBuilder), BindingOptions.DontThrowException);

                // The get_Task getter is resolved only when the builder type was found; otherwise
                // it stays null. Code that reads it has to handle that case.
                if (this.AsyncTaskMethodBuilderType != null)
                {
                    this.AsyncTaskMethodBuilderGetTaskMethod =
                        module.FindMethod(this.AsyncTaskMethodBuilderType, "get_Task");
                }

                // The generic task builder follows the same pattern: both it and its get_Task
                // getter stay null if it cannot be bound.
                this.GenericAsyncTaskMethodBuilderType = (INamedType)module.FindType(typeof(AsyncTaskMethodBuilder<>), BindingOptions.DontThrowException);
                
                if (this.GenericAsyncTaskMethodBuilderType != null)
                {
                    this.GenericAsyncTaskMethodBuilderGetTaskMethod =
                        module.FindMethod(this.GenericAsyncTaskMethodBuilderType, "get_Task");
                }

                
                this.LoggingProfileDefaultOptionsGetter = module.FindMethod(logConfigurationType, "get_DefaultOptions");
                this.LoggingProfileExceptionOptionsGetter = module.FindMethod(logConfigurationType, "get_ExceptionOptions");
                // OnInternalException is taken by its three-parameter arity.
                this.OnInternalExceptionMethod = module.FindMethod(loggingServicesType, "OnInternalException", 3);
                this.RefStructSurrogateType = (INamedType) module.FindType(typeof(RefStructSurrogate));
                this.RefStructSurrogateConstructor = module.FindMethod(this.RefStructSurrogateType, ".ctor");
                this.LoggingSourceLocalStateType = (INamedType) module.FindType(typeof(LoggingSourceLocalState ));
                this.LoggingSourceLocalStateIsEnabledMethod = module.FindMethod(this.LoggingSourceLocalStateType, "IsEnabled");
                this.LoggingSourceLocalStateSourceGetter =
                    module.FindMethod(this.LoggingSourceLocalStateType, "get_Source");
            }

            /// <summary>
            /// Brings the type argument into this module's type system first, then instantiates the
            /// one-parameter generic method with it. An example is a SetParameter definition closed
            /// over a parameter's type.
            /// </summary>
            public IMethod GetGenericMethod( IGenericMethodDefinition method, ITypeSignature genericParameter )
            {
                ITypeSignature translatedType = genericParameter.TranslateType(this.Module);
                
                return method.GetGenericInstance( new[] { translatedType }, BindingOptions.Default );
            }
        }

        /// <summary>
        /// Per-target helper that emits the IL for one woven member. Subclasses supply the
        /// record-specific writes through EmitWrite.
        /// </summary>
        internal abstract class LoggingAspectImplementationBase
        {
            protected readonly LoggingAspectTransformationBase Transformation;
            /// <summary>
            /// The member being logged. Its name, declaring type and source location feed the
            /// member info and category.
            /// </summary>
            protected readonly IMember OriginalTargetElement;
            protected readonly MethodBodyTransformationContext TransformationContext;
            protected readonly LoggingAssets Assets;
            protected readonly LoggingProfile Profile;
            /// <summary>
            /// Static field holding the profile at run time; EmitCreateLogMemberInfo pushes it with
            /// ldsfld.
            /// </summary>
            protected readonly IField ProfileField;
            /// <summary>
            /// Created lazily by EmitCreateLogMemberInfo and then reused. EmitGetRecordBuilder
            /// loads its address without checking, so it must be set before EmitLog runs.
            /// </summary>
            protected ILocalStorage MemberInfoLocal;

            /// <summary>
            /// Emits the writes for one record into the sequence EmitLog has attached. The record
            /// builder is already stored in recordBuilderVariable.
            /// </summary>
            protected abstract void EmitWrite( InstructionWriter writer, LocalVariableSymbol recordBuilderVariable, LogRecordKind logRecordKind, LoggingOptions logOptions, LocalVariableSymbol exceptionVariable, ExecutionTimeMode executionTimeMode, LocalVariableSymbol isOvertimeLocal, LocalVariableSymbol executionTimeLocal );

            protected LoggingAspectImplementationBase(
                LoggingAspectTransformationBase transformation, IMember originalTargetElement, MethodBodyTransformationContext transformationContext,
                LoggingProfile profile, IField profileField)
            {
                this.Assets = transformation.Assets;
                this.Transformation = transformation;
                this.OriginalTargetElement = originalTargetElement;
                this.TransformationContext = transformationContext;
                this.Profile = profile;
                this.ProfileField = profileField;
            }


            /// <summary>
            /// Returns the shared builder for this profile's role and the given type name, creating
            /// and storing it on first request.
            /// </summary>
            private CategoryBuilder GetCategoryBuilder( ITypeSignature type, string typeName)
            {
                var builders = this.Transformation.categoryBuilders;

                CategoryBuilder builder;

                // For example, role "R" and type name "T" give the key "R:T". The profile name is
                // not in the key, so the first request for a role and type fixes the name and
                // field the builder is created with.
                var key = $"{this.Profile.Role}:{typeName}";
                if (!builders.TryGetValue(key, out builder))
                {
                    builder = new CategoryBuilder(this.Transformation.Assets, this.Transformation.AspectWeaver.Module,type, typeName, this.Profile.Name, this.ProfileField);
                    builders.Add(key, builder);
                }

                return builder;
            }

            /// <summary>
            /// Emits the call that ends or pauses the logging context after a terminal or
            /// suspending record. For other record kinds it emits nothing.
            /// </summary>
            protected void EmitCallSuspendOrDispose( InstructionWriter writer, LogRecordKind logRecordKind, ILocalStorage contextLocal, bool testForNull )
            {
                // With no context local there is nothing to close, so no instructions are emitted.
                if (contextLocal == null)
                {
                    
                    return;
                }

                var assets = this.Assets;

                // Only exception, success, await, yield and overtime records close or pause the
                // context. Any other kind falls through without emitting code.
                if (logRecordKind == LogRecordKind.MethodException || logRecordKind == LogRecordKind.MethodSuccess ||
                    logRecordKind == LogRecordKind.AsyncMethodAwait || logRecordKind == LogRecordKind.IteratorYield ||
                    logRecordKind == LogRecordKind.MethodOvertime)
                {
                    InstructionSequence nonNullSequence = null;
                    
                    // The null test adds an empty sequence right after the current one and
                    // branches to it when the context is null. That skips the call below.
                    if (testForNull)
                    {
                        // When logging is disabled, the given contextLocal will be null.
                        nonNullSequence = writer.CurrentInstructionSequence.ParentInstructionBlock.AddInstructionSequence(
                            null, NodePosition.After, writer.CurrentInstructionSequence);

                        contextLocal.EmitLoad( writer );
                        writer.EmitBranchingInstruction( OpCodeNumber.Brfalse, nonNullSequence );
                    }

                    // Await and yield pause the context with a virtual Suspend call, because the
                    // method continues later. The other kinds end it with Dispose.
                    if (logRecordKind == LogRecordKind.AsyncMethodAwait || logRecordKind == LogRecordKind.IteratorYield)
                    {
                        contextLocal.EmitLoad( writer );
                        writer.EmitInstructionMethod(OpCodeNumber.Callvirt, assets.SuspendMethod);
    
                    }
                    else
                    {
                        contextLocal.EmitLoad( writer );
                        writer.EmitInstructionMethod(OpCodeNumber.Call, assets.LoggingContextDisposeMethod);
    
                    }
                    // When a null test was emitted, the writer moves on to the branch target. Code
                    // emitted afterwards then runs on both the null and non-null paths.
                    if (nonNullSequence != null)
                    {
                        writer.DetachInstructionSequence();
                        writer.AttachInstructionSequence(nonNullSequence);
                    }
                }
                
            }

            /// <summary>
            /// Emits one complete log record at the end of currentBlock. It gets a record builder
            /// from the context, lets EmitWrite fill it, and optionally closes the context. It
            /// returns with the writer attached to a fresh empty sequence after all of this.
            /// </summary>
            protected void EmitLog(
                InstructionWriter writer, InstructionBlock currentBlock, LogRecordKind logRecordKind, LocalVariableSymbol recordInfoLocal, ILocalStorage contextVariable, LocalVariableSymbol exceptionLocal,
                LoggingOptions logOptions, bool disposeContext, ref LocalVariableSymbol recordBuilderVariable,
                ExecutionTimeMode executionTimeMode = ExecutionTimeMode.None, LocalVariableSymbol isOvertimeLocal = null, LocalVariableSymbol executionTimeLocal = null )
            {

                InstructionBlock instructionBlock = currentBlock;

                // Three child blocks are added one after another: builder acquisition, then
                // writing and disposal, then an empty end block where the caller continues.
                InstructionBlock logBlock = instructionBlock.AddChildBlock(null, NodePosition.After, null);
                InstructionBlock disposeContextBlock = instructionBlock.AddChildBlock(null, NodePosition.After, null);
                InstructionSequence endSequence = instructionBlock.AddChildBlock(null, NodePosition.After, null).AddInstructionSequence(null, NodePosition.After, null);

                // The writer is moved into the first block before the record builder is obtained,
                // so that code lands ahead of the writes.
                writer.DetachInstructionSequence();
                var variableBodySequence = logBlock.AddInstructionSequence(null, NodePosition.Before, null);
                writer.AttachInstructionSequence(variableBodySequence);

                // The builder local is defined in the root block, not in currentBlock. Because it
                // is passed by ref, repeated EmitLog calls in one method reuse one local.
                this.EmitGetRecordBuilder(writer, currentBlock.MethodBody.RootInstructionBlock, contextVariable, recordInfoLocal, ref recordBuilderVariable);

                writer.DetachInstructionSequence();
                var bodySequence = disposeContextBlock.AddInstructionSequence(null, NodePosition.After, null);
                writer.AttachInstructionSequence(bodySequence);

                // recordBuilderVariable is non-null here because EmitGetRecordBuilder created it
                // if needed.
                this.EmitWrite(writer, recordBuilderVariable, logRecordKind, logOptions, exceptionLocal, executionTimeMode, isOvertimeLocal, executionTimeLocal);

                if (disposeContext)
                {
                    // No null test is emitted here; EmitCallSuspendOrDispose is called with
                    // testForNull set to false.
                    this.EmitCallSuspendOrDispose(writer, logRecordKind, contextVariable, false);
                }

                // Leaving the writer on the end sequence lets the caller keep emitting after the
                // whole log block.
                writer.DetachInstructionSequence();
                writer.AttachInstructionSequence(endSequence);
            }

            /// <summary>
            /// Emits an in-place constructor call that fills the member-info local with the
            /// profile, state address, member name and counts, plus source location when available.
            /// </summary>
            protected void EmitCreateLogMemberInfo(InstructionWriter writer, InstructionBlock variableBlock,
                ILocalStorage statusLocal)
            {
                
                // The local is defined only once, in the given block, and later calls overwrite it
                // through the same storage.
                if (this.MemberInfoLocal == null)
                {
                    this.MemberInfoLocal =
                        this.TransformationContext.MethodMapping.DefineLocalStorage(this.Assets.LogMemberInfoType, variableBlock, "logMemberInfo", true);
                }

                var signature = this.TransformationContext.MethodMapping.MethodSignature;
                // Loading the local's address and then calling the constructor initializes it in
                // place. The constructor arguments follow on the stack.
                this.MemberInfoLocal.EmitLoadAddress(writer);
                writer.EmitInstructionField( OpCodeNumber.Ldsfld, this.ProfileField );
                statusLocal.EmitLoadAddress(writer);
                writer.EmitInstructionString(OpCodeNumber.Ldstr, this.OriginalTargetElement.Name);
                writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, signature.ParameterCount);
                // The return-value tuple size is 0 when the method has no return variable.
                var originalReturnValueTupleSize = this.TransformationContext.ReturnValueVariable == null
                                            ? 0
                                            : this.TransformationContext.ReturnValueVariable.LocalVariable.Type.GetTupleSize();

                // A size of 0 is emitted as 1. So a method with no return variable passes 1, while
                // a return type whose tuple size is 3 passes 3.
                writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4,
                    originalReturnValueTupleSize == 0 ? 1 : originalReturnValueTupleSize); 
                writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, signature.GenericParameterCount);
                
                // Source line info is requested by the profile but also needs a resolved location.
                // Without one, the code falls through to the six-argument constructor.
                if (this.Profile.IncludeSourceLineInfo)
                {
                    var messageLocation = this.Transformation.messageLocationResolver.GetMessageLocation(this.OriginalTargetElement);
                    if (messageLocation != null)
                    {
                        writer.EmitInstructionString(OpCodeNumber.Ldstr, messageLocation.File);
                        writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, messageLocation.StartLine);
                        writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, messageLocation.StartColumn);
                        // The early return keeps the six-argument constructor call below from also
                        // being emitted.
                        writer.EmitInstructionMethod(OpCodeNumber.Call, this.Assets.LogMemberInfoConstructorWithLineInfo);
                        return;
                    }
                }
                
                writer.EmitInstructionMethod(OpCodeNumber.Call, this.Assets.LogMemberInfoConstructor );
            }

            /// <summary>
            /// Defines a LogRecordInfo local in the given block under a debugger special name.
            /// Callers pass it to EmitCreateLogRecordInfo and EmitLog.
            /// </summary>
            protected LocalVariableSymbol CreateLogRecordInfoLocal( InstructionBlock variableBlock )
            {
                var variable = variableBlock.DefineLocalVariable(this.Assets.LogRecordInfoType,
                    DebuggerSpecialNames.GetVariableSpecialName("logRecordInfo", DebuggerSpecialVariableKind.Default));

                return variable;
            }

            /// <summary>
            /// Initializes the record-info local in place. The callbacks push the record kind and
            /// the options, in that order, to match the three-argument constructor.
            /// </summary>
            protected void EmitCreateLogRecordInfo(InstructionWriter writer, LocalVariableSymbol variable,
                Action<InstructionWriter> emitLoadRecordKind, Action<InstructionWriter> emitGetOptions)
            {
                writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, variable);

                emitLoadRecordKind(writer);
                emitGetOptions(writer);

                // The id is taken at weave time and emitted as a constant. Each emitted
                // record-info construction therefore gets its own id from the module's generator.
                writer.EmitInstructionInt64(OpCodeNumber.Ldc_I8,
                    this.Transformation.RecordIdGenerator.GetNextId());
                writer.EmitInstructionMethod(OpCodeNumber.Call, this.Assets.LogRecordInfoConstructor);
            }

            /// <summary>
            /// Emits a call to GetRecordBuilder on the context and stores the result, defining the
            /// builder local first if the caller has none yet.
            /// </summary>
            private void EmitGetRecordBuilder(InstructionWriter writer, InstructionBlock variableBlock, ILocalStorage contextVariable, LocalVariableSymbol recordInfoLocal,
                ref LocalVariableSymbol recordBuilderVariable )
            {
                if (recordBuilderVariable == null)
                {
                    recordBuilderVariable = variableBlock.DefineLocalVariable(this.Assets.LogRecordBuilderType,
                        DebuggerSpecialNames.GetVariableSpecialName("logRecordBuilder",
                            DebuggerSpecialVariableKind.Default));
                }

                // Stack order is the context instance, the address of the record info, then the
                // address of the member info, as GetRecordBuilder expects.
                contextVariable.EmitLoad(writer);
                writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, recordInfoLocal);
                this.MemberInfoLocal.EmitLoadAddress( writer );
                writer.EmitInstructionMethod(OpCodeNumber.Callvirt, this.Assets.GetRecordBuilderMethod);
                writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, recordBuilderVariable);
            }

            /// <summary>
            /// Builds or reuses the category builder for the declaring type of the logged member.
            /// </summary>
            protected CategoryBuilder GetCategoryBuilder()
            {
                // The cast assumes the declaring type is a type definition in this module.
                TypeDefDeclaration type = (TypeDefDeclaration) this.OriginalTargetElement.DeclaringType;

                var typeName = MethodContextFormatter.GetTypeName(type, false);
                
                return this.GetCategoryBuilder(type, typeName);
            }

            /// <summary>
            /// Passed through EmitLog to EmitWrite along with the overtime and execution-time
            /// locals. EmitLog defaults it to None and both locals to null.
            /// </summary>
            protected enum ExecutionTimeMode
            {
                None,
                Always,
                WhenOvertime,
                WhenOvertimeNoSuccess,
            }
        }
    }
}
