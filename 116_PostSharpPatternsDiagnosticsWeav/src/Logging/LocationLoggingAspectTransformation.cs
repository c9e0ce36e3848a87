/*
 * Weaves value-change logging into property accessors other than getters. The transformation
 * creates one instance per target property, and that instance wraps the accessor body with an
 * on-entry advice only. The advice emits IL that checks whether logging is enabled and reads the
 * current value through the getter. It compares that value with the incoming one and, when they
 * differ, builds and writes a ValueChanged record carrying both values. The emitted code sits in a
 * try block whose catch reports internal failures and then leaves to the same point as the normal
 * path. The old-value local is shared on the Implementation object between the entry advice and
 * the EmitWrite override, which reads it while the record is written.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Patterns.Diagnostics.Weaver.Helpers;
using PostSharp.Patterns.Model;
using PostSharp.ReflectionMocks.Public;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.BuildTime;
using PostSharp.Sdk.AspectWeaver.MethodBodyWrapping;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.WeavingSymbols;
using System;

namespace PostSharp.Patterns.Diagnostics.Weaver.Logging
{
    /// <summary>
    /// Transformation creating e.g. logging of property setters.
    /// </summary>
    internal sealed class LocationLoggingAspectTransformation : LoggingAspectTransformationBase
    {
        /// <summary>
        /// Asks whether a property type is by-ref-like. That decides whether the value can be
        /// compared, and whether it is passed to the record builder directly or through a
        /// surrogate.
        /// </summary>
        private readonly ICompilerAdapterService compilerAdapterService;

        public LocationLoggingAspectTransformation( AspectWeaver aspectWeaver, ICompilerAdapterService compilerAdapterService )
            : base( aspectWeaver )
        {
            this.compilerAdapterService = compilerAdapterService;
        }

        #region Overrides

        /// <summary>
        /// Returns the same text for every semantic, so all accessors are labelled alike.
        /// </summary>
        public override string GetDisplayName( MethodSemantics semantic )
        {
            return "Adds logging of value changes";
        }

        #endregion

        #region Create instance

        /// <summary>
        /// The target element is cast to IMember here and later resolved to a property declaration,
        /// so only members that redirect to a property can be handled.
        /// </summary>
        public AspectWeaverTransformationInstance CreateInstance( AspectWeaverInstance aspectWeaverInstance, MetadataDeclaration targetElement, LoggingProfileInfo profile )
        {
            return new LocationLoggingAspectTransformationInstance( this, aspectWeaverInstance, (IMember) targetElement, profile );
        }

        #endregion

        #region Local transformation instance

        /// <summary>
        /// Carries the compile-time profile and the static profile field for one target location,
        /// and hands both to a fresh Implementation for each accessor body it wraps.
        /// </summary>
        private sealed class LocationLoggingAspectTransformationInstance : MethodBodyWrappingTransformationInstance
        {
            private readonly LocationLoggingAspectTransformation parent;
            private readonly IMember targetLocation;
            private readonly LoggingProfile profile;
            private readonly IField profileField;

            /// <summary>
            /// The profile object supplies compile-time options such as the level, while the field
            /// is what the emitted code loads with ldsfld at run time.
            /// </summary>
            public LocationLoggingAspectTransformationInstance( LocationLoggingAspectTransformation parent, AspectWeaverInstance aspectWeaverInstance, IMember targetLocation, LoggingProfileInfo profile )
                : base( parent, aspectWeaverInstance, ComputeSymJoinPointAttributes( aspectWeaverInstance ) )
            {
                this.parent = parent;
                this.targetLocation = targetLocation;
                this.profile = profile.Profile;
                profileField = profile.Field;
            }

            #region Compute sym join point attributes

            /// <summary>
            /// Takes the weaver instance's symbol attributes as they are and sets
            /// LinesOfCodeAvoided to 1, so each logged location counts as a single avoided line.
            /// </summary>
            private static SymJoinPointAttributes ComputeSymJoinPointAttributes( AspectWeaverInstance aspectWeaverInstance )
            {
                // We explicitly override the lines of code avoided.
                SymJoinPointAttributes attributes = aspectWeaverInstance.GetWeavingSymbolAttributes();
                attributes.LinesOfCodeAvoided = 1;
                return attributes;
            }

            #endregion

            #region Get advices

            protected override IMethodBodyWrappingAdvices GetAdvices( MethodBodyTransformationContext context )
            {
                // Getters get no advice at all, because reading a value is not a change; the
                // setter's entry advice calls the getter itself to obtain the old value.
                if ( context.MethodSemantic == MethodSemantics.Getter )
                {
                    return null;
                }
                else
                {
                    return new Implementation( this, context, profile, profileField );
                }
            }

            #endregion

            #region Get options

            /// <summary>
            /// Requests no special body-transformation options for any target or semantic.
            /// </summary>
            public override MethodBodyTransformationOptions GetOptions( MetadataDeclaration originalTargetElement, MethodSemantics semantic )
            {
                return MethodBodyTransformationOptions.None;
            }

            #endregion          

            #region Implementation

            /// <summary>
            /// Only the entry advice does work; the other Implement methods are empty, and the
            /// flags at the end tell the wrapper that OnEntry is the only advice present.
            /// </summary>
            private sealed class Implementation : LoggingAspectImplementationBase, IMethodBodyWrappingAdvices
            {
                private readonly LocationLoggingAspectTransformationInstance parent;
                /// <summary>
                /// Assigned by the entry advice before the log is emitted and cleared right after.
                /// EmitWrite dereferences it, so EmitWrite only works while the field is set
                /// between those two points.
                /// </summary>
                private LocalVariableSymbol oldValueVariable;
                private LoggingAssets assets;

                /// <summary>
                /// The redirected declaration is cast to PropertyDeclaration, so a target that does
                /// not resolve to a property throws here.
                /// </summary>
                public Implementation(
                    LocationLoggingAspectTransformationInstance parent,
                    MethodBodyTransformationContext transformationContext,
                    LoggingProfile profile, IField profileField )
                    : base( parent.parent, (PropertyDeclaration) AspectInfrastructureTask.GetRedirectedDeclaration((IMetadataDeclaration) parent.targetLocation, true), transformationContext, profile, profileField )
                {
                    this.parent = parent;
                    this.assets = this.Transformation.Assets;
                }

                public void ImplementOnExceptionAdvice( MethodBodyWrappingAdviseContext adviseContext )
                {
                }

                public void ImplementOnExceptionFilterAdvice( MethodBodyWrappingAdviseContext adviceContext )
                {
                }

                public void ImplementOnExitAdvice( MethodBodyWrappingAdviseContext adviseContext )
                {
                }

                public void ImplementOnSuccessAdvice( MethodBodyWrappingAdviseContext adviseContext )
                {
                }

                public void ImplementOnEntryAdvice( MethodBodyWrappingAdviseContext adviseContext )
                {
                    // The level comes from the profile's default options and is used for the
                    // enabled check; the run-time options are loaded separately from the profile
                    // field.
                    var profile = this.parent.profile;

                    var level = profile.DefaultOptions.Level;

                    // With level None nothing is emitted, so the accessor body is wrapped with no
                    // logging code.
                    if ( level == LogLevel.None )
                        return;

                    var instructionWriter = adviseContext.InstructionWriter;
                    var body = adviseContext.InstructionBlock;

                    // logBlock is a try block guarded by catchBlock. Inside it, statements hold
                    // the check-and-log code, replacement receives the record local, and check
                    // holds the sequence the skip branches jump to. The record block comes after
                    // the handler and holds the leave target.
                    var logBlock = body.AddChildBlock();
                    var catchBlock = body.AddChildBlock();

                    logBlock.AddExceptionHandlerCatch( this.assets.ExceptionType, catchBlock );

                    var statements = logBlock.AddChildBlock();
                    var pre = statements.AddInstructionSequence();
                    var replacement = logBlock.AddChildBlock();
                    var check = logBlock.AddChildBlock();

                    var record = body.AddChildBlock();

                    var logBlockSequence = check.AddInstructionSequence();
                    var leavingSequence = record.AddInstructionSequence();

                    instructionWriter.AttachInstructionSequence( pre );

                    var builder = this.GetCategoryBuilder();

                    // The status local is also passed to EmitCreateLogMemberInfo and to
                    // EmitGetSource in the catch handler, so all of them share one value.
                    var isEnabledVariable = adviseContext.Context.MethodMapping.DefineLocalStorage( this.assets.LoggingSourceLocalStateType, body, "loggingStatus", true );
                    builder.EmitGetIsEnabled( instructionWriter, level, profile.AllowDynamicEnabling, isEnabledVariable, false );

                    // When logging is disabled at this level, this jumps straight to the leave in
                    // logBlockSequence, skipping the getter call and the comparison.
                    instructionWriter.EmitBranchingInstruction( OpCodeNumber.Brfalse, logBlockSequence );

                    // The getter is instantiated through the method's generic map, so a property
                    // on a generic type calls the matching closed getter.
                    var getterMethod = ((PropertyDeclaration) this.OriginalTargetElement).Getter.GetGenericInstance( TransformationContext.MethodMapping.GenericMap );

                    var propertyTypeSignature = MethodContextFormatter.MapParameterType(getterMethod.ReturnType, TransformationContext);

                    // The old value is stored in a local on the outer body so that EmitWrite can
                    // load it later when building the record.
                    this.oldValueVariable = body.DefineLocalVariable( propertyTypeSignature, "oldValue" );

                    // getting the previous value
                    if ( getterMethod.IsStatic )
                    {
                        instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, getterMethod );
                    }
                    else
                    {
                        // An instance property loads this before calling the getter virtually; a
                        // static one is called directly.
                        instructionWriter.EmitInstruction( OpCodeNumber.Ldarg_0 );
                        instructionWriter.EmitInstructionMethod( OpCodeNumber.Callvirt, getterMethod );
                    }

                    instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, oldValueVariable );


                    // The comparison is skipped only for types known to be value types that are
                    // also by-ref-like. Such ref structs cannot be generic arguments, so for them
                    // every assignment is logged, even one that leaves the value unchanged.
                    if ( !( propertyTypeSignature.IsValueTypeSafe() == true && this.parent.parent.compilerAdapterService.IsByRefLikeType(propertyTypeSignature) ) )
                    {
                        // pushing whether the type is a value type
                        if( propertyTypeSignature.IsValueTypeSafe().HasValue ) instructionWriter.EmitInstructionInt32( OpCodeNumber.Ldc_I4, propertyTypeSignature.IsValueTypeSafe().Value ? 1 : 0 );

                        // The stack order is the value-type flag (if known), then the old value,
                        // then the new value. The new value is argument 0 of a static setter and
                        // argument 1 of an instance setter, where argument 0 is this.
                        instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, oldValueVariable );

                        // pushing the new value
                        instructionWriter.EmitInstructionByte( OpCodeNumber.Ldarg_S, (byte) (getterMethod.IsStatic ? 0 : 1) );
                        // IsValueTypeSafe returns null when it cannot tell, and then the
                        // two-argument check is used without a flag. Otherwise the three-argument
                        // check takes the flag; for an int property, 1 is pushed and the check is
                        // closed over int.
                        IGenericMethodDefinition checkMethod = propertyTypeSignature.IsValueTypeSafe() == null ? this.assets.AreEqual2Method : this.assets.AreEqual3Method;

                        // The chosen check method is closed over the mapped property type before
                        // it is called.
                        instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, assets.GetGenericMethod( checkMethod, propertyTypeSignature ) );

                        // if equal, skip logging
                        instructionWriter.EmitBranchingInstruction( OpCodeNumber.Brtrue, logBlockSequence );
                    }

                    // properties are always methodInfo
                    this.EmitCreateLogMemberInfo( instructionWriter, body, isEnabledVariable );

                    // detecting runtime backend
                    var loggingContextLocal = this.TransformationContext.MethodMapping.DefineLocalStorage( Assets.LoggingContextType, body, "loggingContext", false );

                    // The logging context is read at run time from the static profile field, then
                    // from the profile's backend, then from the backend's current context.
                    loggingContextLocal.EmitStore(
                                instructionWriter,
                                w =>
                                    {
                                       // getting logging profile
                                        w.EmitInstructionField( OpCodeNumber.Ldsfld, this.ProfileField );

                                        // ReSharper disable once AccessToStaticMemberViaDerivedType
                                        w.EmitInstructionMethod( OpCodeNumber.Call, this.Assets.LoggingProfileBackendGetter );
                                        w.EmitInstructionMethod( OpCodeNumber.Call, this.Assets.LoggingBackendCurrentContextGetter );
                                    } );

                    // Create Record Builder.
                    var recordVariable = CreateLogRecordInfoLocal( replacement );
                    // The record is created with kind ValueChanged and with the profile's default
                    // options, which are also loaded from the profile field at run time.
                    this.EmitCreateLogRecordInfo(
                        instructionWriter,
                        recordVariable,
                        w => w.EmitInstructionInt32( OpCodeNumber.Ldc_I4, (int) LogRecordKind.ValueChanged ),
                        w =>
                        {
                            w.EmitInstructionField( OpCodeNumber.Ldsfld, this.ProfileField );
                            w.EmitInstructionMethod( OpCodeNumber.Call, this.assets.LoggingProfileDefaultOptionsGetter );
                        } );

                    LocalVariableSymbol errors = null;
                    // errors is passed by reference and later loaded by the catch handler. The log
                    // is written with the compile-time default options and with no execution-time
                    // measurement.
                    this.EmitLog( instructionWriter, replacement, LogRecordKind.ValueChanged, recordVariable, loggingContextLocal, null, profile.DefaultOptions, true, ref errors, ExecutionTimeMode.None, null, null );

                    // Cleared so the local from this body is not left on the Implementation object
                    // once its log code has been emitted.
                    this.oldValueVariable = null;

                    instructionWriter.DetachInstructionSequence();
                    // logBlockSequence is the target of both skip branches. It leaves the try
                    // block to leavingSequence in the record block after the handler.
                    instructionWriter.AttachInstructionSequence( logBlockSequence );

                    instructionWriter.EmitBranchingInstruction( OpCodeNumber.Leave, leavingSequence );
                    instructionWriter.DetachInstructionSequence();
                    // The handler loads the logging source through the status local and passes it,
                    // together with errors, to OnInternalExceptionMethod. It then leaves to the
                    // same target as the normal path, so a caught logging failure does not end the
                    // accessor.
                    instructionWriter.AttachInstructionSequence( catchBlock.AddInstructionSequence() );

                    this.GetCategoryBuilder().EmitGetSource( instructionWriter, isEnabledVariable );

                    instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, errors );

                    instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, this.Assets.OnInternalExceptionMethod );

                    instructionWriter.EmitInstruction( OpCodeNumber.Ldc_I4_1 );

                    instructionWriter.EmitBranchingInstruction( OpCodeNumber.Leave, leavingSequence );
                    instructionWriter.DetachInstructionSequence();
                }

                /// <summary>
                /// Writes newValue and then oldValue as record parameters, then the declaring
                /// instance according to the options, and finally completes the record builder.
                /// </summary>
                protected override void EmitWrite(
                    InstructionWriter writer,
                    LocalVariableSymbol recordBuilderVariable,
                    LogRecordKind logRecordKind,
                    LoggingOptions logOptions,
                    LocalVariableSymbol exceptionVariable,
                    ExecutionTimeMode executionTimeMode,
                    LocalVariableSymbol isOvertimeLocal,
                    LocalVariableSymbol executionTimeLocal )
                {
                    // The formatter is bound to this writer and record builder, and is given the
                    // default state machine kind.
                    MethodContextFormatter contextFormatter = new MethodContextFormatter(
                        this.TransformationContext,
                        this.assets,
                        null,
                        default(Reflection.StateMachineKind),
                        recordBuilderVariable,
                        writer,
                        parent.parent.compilerAdapterService);

                    // The type is taken from the old-value local and mapped as in the entry
                    // advice, so both parameters share one type and one display name.
                    ITypeSignature typeSignature = this.oldValueVariable.LocalVariable.Type;
                    typeSignature = MethodContextFormatter.MapParameterType(typeSignature, TransformationContext);
                    string typeName = typeSignature.GetReflectionName( (ReflectionNameOptions) 16, MethodContextFormatter.NameShortener.Instance );
                    bool isRefStruct = parent.parent.compilerAdapterService.IsByRefLikeType(typeSignature);

                    // A by-ref-like value cannot be boxed, so it is described through a surrogate
                    // type built from the value's address (Ldarga for the argument, Ldloca for the
                    // local).
                    var parameterType = isRefStruct ? this.parent.parent.Assets.RefStructSurrogateType : typeSignature;
                    // Each lambda pushes the parameter index, its name, a zero, the type name and
                    // the value, in that order, before SetParameterMethod runs. newValue takes
                    // index 0.
                    contextFormatter.WriteParameter( parameterType, w =>
                        // Load value.
                        {
                            w.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
                            w.EmitInstructionString( OpCodeNumber.Ldstr, "newValue" );
                            w.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 0 );
                            w.EmitInstructionString( OpCodeNumber.Ldstr, typeName );

                            // Uses the same rule as the entry advice: argument 0 for a static
                            // method and argument 1 for an instance one, decided here from the
                            // mapped method's static flag.
                            var argumentIndex = (short) (this.TransformationContext.MethodMapping.MethodMappingInformation.IsStatic ? 0 : 1);

                            if(isRefStruct)
                                contextFormatter.EmitLoadRefStructSurrogate(w, ww => ww.EmitInstructionInt16(OpCodeNumber.Ldarga, argumentIndex ), typeSignature );
                            else
                                w.EmitInstructionInt16( OpCodeNumber.Ldarg, argumentIndex );
                        },
                        this.assets.SetParameterMethod );
                    // oldValue takes index 1 and is loaded from the local filled by the getter
                    // call in the entry advice.
                    contextFormatter.WriteParameter( parameterType, w =>
                        // Load value.
                        {
                            w.EmitInstruction( OpCodeNumber.Ldc_I4_1 );
                            w.EmitInstructionString( OpCodeNumber.Ldstr, "oldValue" );
                            w.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 0 );
                            w.EmitInstructionString( OpCodeNumber.Ldstr, typeName );

                            if(isRefStruct)
                                contextFormatter.EmitLoadRefStructSurrogate(w, ww => w.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, oldValueVariable), typeSignature );
                            else
                                w.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, oldValueVariable );
                        },
                        this.assets.SetParameterMethod );

                    // Adds the declaring instance to the record, as allowed by the logging
                    // options, using the property's declaring type definition.
                    contextFormatter.WriteThis( logOptions, OriginalTargetElement.DeclaringType.GetTypeDefinition() );

                    // Completing the builder finishes the record only after every parameter and
                    // the instance have been written.
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, recordBuilderVariable );
                    writer.EmitInstructionMethod( OpCodeNumber.Callvirt, this.assets.RecordBuilderCompleteMethod );
                }

                public ITypeSignature[] ExceptionAdviceTypes { get { return null; } }
                public ITypeSignature[] ExceptionFilterAdviceTypes { get { return null; } }
                public bool HasOnExitAdvice { get { return false; } }
                public bool HasOnSuccessAdvice { get { return false; } }
                /// <summary>
                /// Only OnEntry is reported as present, and the null exception type arrays mean no
                /// exception or filter handlers are requested.
                /// </summary>
                public bool HasOnEntryAdvice { get { return true; } }
            }

            #endregion
        }

        #endregion
    }
}
