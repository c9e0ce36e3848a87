/*
 * Weaves location interception into a property's getter and setter, or into a field that is
 * redirected to a property. For each intercepted accessor, the instance first builds a GetValue or
 * SetValue handler method on a per-location binding type, and the original accessor body is
 * redirected into that method. It then emits code in the accessor that fills a
 * LocationInterceptionArgsImpl<T> object, calls the aspect's advice with it, and for a getter
 * copies the value back. The transformation holds what all locations of one aspect share:
 * handlers, optimization flags, module assets and the args builder. Each instance holds the
 * location's type and its generic instances, plus a binding type that is built on the first
 * Implement call and reused by the other accessor. An advice whose parameters are bound takes a
 * shorter path that calls it directly, without the args object.
 */
#define ASSERT

#region using directives

using System;
using System.Reflection;
using System.Text;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.WeavingSymbols;
using Arguments = PostSharp.Aspects.Arguments;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.AspectWeaver.AdviceParameterBindings;

#endregion

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Transformation that applies to <see cref="LocationInfo"/> or <see cref="PropertyInfo"/> pseudo-methods.
    /// </summary>
    internal class LocationInterceptionTransformation : InterceptionTransformation
    {
        /// <summary>
        /// Generic reference to the get advice method, or null when there is none. Implement closes
        /// it over the aspect type before emitting the call.
        /// </summary>
        private readonly GenericMethodReference getHandler;
        /// <summary>
        /// Flags cast from the advice's legacy parameter options. IgnoreAdvice decides whether the
        /// getter is intercepted at all. The IgnoreGet* bits decide which parts of the args object
        /// are filled.
        /// </summary>
        private readonly LocationInterceptionAdviceOptimizations getAdviceOpt;
        private readonly GenericMethodReference setHandler;
        private readonly LocationInterceptionAdviceOptimizations setAdviceOpt;
        /// <summary>
        /// Module-level references to the runtime types, fields and methods used in the emitted
        /// code. They are fetched from the module cache, so they are resolved once per module.
        /// </summary>
        private readonly Assets assets;
        /// <summary>
        /// Builds the args-object initialization code. A single builder is shared by every instance
        /// of this transformation.
        /// </summary>
        private readonly LocationInterceptionAdviceArgsBuilder adviceArgsBuilder;
        /// <summary>
        /// Keeps the get and set AdviceInstance and the advice group, which the bound-parameter
        /// path needs to read the parameter bindings.
        /// </summary>
        private readonly LocationInterceptionAdvices advices;

        /// <summary>
        /// Copies the advices into a field and takes the handler and flags of each accessor from
        /// them. It also declares that the transformation changes control flow and has custom
        /// effects.
        /// </summary>
        public LocationInterceptionTransformation( AspectWeaver parentAspectWeaver, ref LocationInterceptionAdvices advices ) : base(parentAspectWeaver)
        
        {
            this.advices = advices;
            ModuleDeclaration module = AspectInfrastructureTask.Project.Module;
            // The factory runs only when the module cache has no Assets yet. Later transformations
            // in the same module reuse the same lookups.
            this.assets = module.Cache.GetItem<Assets>( () => new Assets( module ) );

            this.setAdviceOpt = (LocationInterceptionAdviceOptimizations) advices.Set.LegacyParameterOptimizations;
            this.setHandler = advices.Set.Method;
            this.getAdviceOpt = (LocationInterceptionAdviceOptimizations) advices.Get.LegacyParameterOptimizations;
            this.getHandler = advices.Get.Method;
            this.Effects.Add( "ChangeControlFlow" );
            this.Effects.Add( "Custom" );
            this.adviceArgsBuilder = new LocationInterceptionAdviceArgsBuilder( this.AspectWeaverTask );
        }


        #region Overrides of Transformation

        /// <summary>
        /// Builds "Intercepted by advice " followed by the names of the non-ignored handlers for
        /// the requested semantic. None covers both accessors, so with two handlers G and S the
        /// result is "Intercepted by advice G, S". If both are ignored, nothing follows the prefix.
        /// </summary>
        public override string GetDisplayName(MethodSemantics semantic)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append( "Intercepted by advice " );

            // Shared by reference with AddHandlerDisplayName, so a separator is written only once
            // a first name has been added.
            bool comma = false;

            if (semantic == MethodSemantics.None || semantic == MethodSemantics.Getter)
                AddHandlerDisplayName(stringBuilder, this.getAdviceOpt, this.getHandler, ref comma);

            if (semantic == MethodSemantics.None || semantic == MethodSemantics.Setter)
                AddHandlerDisplayName(stringBuilder, this.setAdviceOpt, this.setHandler, ref comma);

            return stringBuilder.ToString();
        }

        private static void AddHandlerDisplayName(StringBuilder stringBuilder, LocationInterceptionAdviceOptimizations opt, GenericMethodReference method, ref bool comma)
        {
             // Handlers marked IgnoreAdvice are left out of the display name; the comma flag is shared so
             // separators appear only between listed names.
             if ((opt & LocationInterceptionAdviceOptimizations.IgnoreAdvice) == 0)
             {
                 if (comma)
                     stringBuilder.Append( ", " );
                 else comma = true;

                 // Only the method's simple name is shown, without its declaring type.
                 stringBuilder.Append( method.Method.Name );
             }
        }

        /// <summary>
        /// Uses the aspect instance's weaving symbol attributes for both the getter and the setter
        /// join points.
        /// </summary>
        public AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance, IMember targetLocation, FieldDefDeclaration backingField)
        {
            SymJoinPointAttributes symAttributes = aspectWeaverInstance.GetWeavingSymbolAttributes();
            return new LocationInterceptionTransformationInstance(this, targetLocation, aspectWeaverInstance, symAttributes, symAttributes);
        }

        /// <summary>
        /// Passes the caller's separate getter and setter symbol attributes to the new instance.
        /// </summary>
        public AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance, IMember targetLocation, FieldDefDeclaration backingField,
                                                                 SymJoinPointAttributes getterSymAttributes, SymJoinPointAttributes setterSymAttributes,
                                                                 SymJoinPointAttributes initializedSymAttributes)
        {
            return new LocationInterceptionTransformationInstance(this, targetLocation, aspectWeaverInstance, getterSymAttributes, setterSymAttributes);
        }

        #endregion

        /// <summary>
        /// Method mapping used inside the binding handler methods. It offers the args object and
        /// the LocationInfo as context items, and reaches the location metadata through the given
        /// method.
        /// </summary>
        private class LocationInterceptionMethodMapping : InterceptionMethodMapping
        {
            public LocationInterceptionMethodMapping(MethodMapping baseMethodMapping, GenericMap? directGenericMap,
                                                     ArgumentsWriter argumentsWriter, ITypeSignature aspectArgsType,
                                                     IMethod getMetadataMethod)
                : base(baseMethodMapping, directGenericMap, argumentsWriter, MethodMappingContextItem.LocationInterceptionAdviceArgs,
                       MethodMappingContextItem.LocationInfo, aspectArgsType, getMetadataMethod, baseMethodMapping.Module.Cache.GetType(typeof(LocationInfo)))
            {
            }

            public override MethodMappingWriter CreateWriter()
            {
                return new Writer( this );
            }
        }

        /// <summary>
        /// Mapping for SetValue handlers. It differs only in where the accessor's last parameter,
        /// the value, is loaded from.
        /// </summary>
        private class LocationInterceptionSetterMethodMapping : LocationInterceptionMethodMapping
        {
            public LocationInterceptionSetterMethodMapping(MethodMapping baseMethodMapping, GenericMap? reverseGenericMap,
                                                           ArgumentsWriter argumentsWriter, ITypeSignature aspectArgsType,
                                                           IMethod getMetadataMethod)
                : base( baseMethodMapping, reverseGenericMap, argumentsWriter, aspectArgsType, getMetadataMethod )
            {
            }

            public override MethodMappingWriter CreateWriter()
            {
                return new Writer( this );
            }

            private class Writer : InterceptionMethodMapping.Writer
            {
                /// <inheritdoc/>
                public Writer( LocationInterceptionSetterMethodMapping parent )
                    : base( parent )
                {
                }

                /// <inheritdoc/>
                public override void EmitLoadArgument( int index, InstructionWriter instructionWriter )
                {
                    // The last parameter is the assigned value, and it is read from argument 3 of
                    // the handler method. For set_Item(int index, T value) the count is 2, so
                    // index 1 emits ldarg.3 and index 0 goes through the base writer.
                    if ( index == this.Parent.MethodSignature.ParameterCount - 1 )
                    {
                        instructionWriter.EmitInstruction( OpCodeNumber.Ldarg_3 );
                    }
                    else
                    {
                        base.EmitLoadArgument( index, instructionWriter );
                    }
                }

            }
        }

        /// <summary>
        /// Resolved references to LocationBinding&lt;&gt;, to the
        /// LocationInterceptionArgsImpl&lt;&gt; constructor and its TypedBinding and TypedValue
        /// fields, and to LocationLevelAdviceArgs.get_Location. The generic ones are definitions,
        /// and each instance closes them over its location type.
        /// </summary>
        private class Assets
        {
            public readonly IGenericTypeDefinition LocationBindingType;
            public readonly IGenericMethodDefinition LocationInterceptionArgsImplConstructor;
            public readonly IField LocationInterceptionArgsImplTypedBindingField;
            public readonly IField LocationInterceptionArgsImplValueField;
            public readonly IMethod LocationInterceptionArgsGetLocationMethod;

            public Assets( ModuleDeclaration module )
            {
                this.LocationBindingType = (IGenericTypeDefinition) module.FindType( typeof(LocationBinding<>) );

                IGenericTypeDefinition locationInterceptionArgsImplType =
                    (IGenericTypeDefinition) module.FindType( typeof(LocationInterceptionArgsImpl<>) );

                this.LocationInterceptionArgsImplConstructor = module.FindMethod( locationInterceptionArgsImplType, ".ctor" );
                this.LocationInterceptionArgsImplTypedBindingField = module.FindField( locationInterceptionArgsImplType, "TypedBinding" );
                this.LocationInterceptionArgsImplValueField = module.FindField( locationInterceptionArgsImplType, "TypedValue" );

                // get_Location is handed to the method mappings as their way to obtain the
                // location metadata.
                this.LocationInterceptionArgsGetLocationMethod = module.FindMethod( module.FindType( typeof(LocationLevelAdviceArgs) ), "get_Location" );
            }
        }

        #region Instance Class

        /// <summary>
        /// Per-location state for one aspect instance. Implement runs once per intercepted accessor
        /// and shares the lazily built binding type between the getter and setter calls.
        /// </summary>
        private class LocationInterceptionTransformationInstance : InterceptionTransformationInstance, IExtendedSemanticsTransformationInstance
        {
            private readonly LocationInterceptionTransformation parent;
            private readonly IMember targetLocation;
            /// <summary>
            /// Type of the property or field, with native pointers replaced by IntPtr. It is the
            /// single generic argument of every instantiated asset.
            /// </summary>
            private readonly ITypeSignature locationType;
            /// <summary>
            /// Map with one argument, the location type. It closes LocationBinding&lt;&gt;, the
            /// TypedBinding and TypedValue fields and the args constructor.
            /// </summary>
            private readonly GenericMap abstractBindingTypeGenericMap;
            private readonly ITypeSignature abstractBindingType;
            private readonly IField bindingField;
            private readonly IMethod handlerArgumentConstructor;
            private readonly SymJoinPointAttributes getterSymAttributes;
            private readonly SymJoinPointAttributes setterSymAttributes;
            /// <summary>
            /// Null until the first Implement call creates it. The second accessor then reuses the
            /// same binding type instead of creating another one.
            /// </summary>
            private LocationBindingTypeBuilder bindingTypeInfo;

            /// <inheritdoc/>
            public LocationInterceptionTransformationInstance( LocationInterceptionTransformation parent, IMember targetLocation, AspectWeaverInstance aspectWeaverInstance,
                                                               SymJoinPointAttributes getterSymAttributes, SymJoinPointAttributes setterSymAttributes )
                : base( parent, aspectWeaverInstance )
            {
                this.parent = parent;
                this.targetLocation = targetLocation;
                this.getterSymAttributes = getterSymAttributes;
                this.setterSymAttributes = setterSymAttributes;
                PropertyDeclaration targetProperty;
                FieldDefDeclaration targetField;
                // A target that is not a property must be a FieldDefDeclaration; any other member
                // makes the cast throw.
                if ( (targetProperty = targetLocation as PropertyDeclaration) != null )
                {
                    this.locationType = targetProperty.PropertyType;
                }
                else
                {
                    targetField = (FieldDefDeclaration)targetLocation;
                    this.locationType = targetField.FieldType;
                }

                // get the location type (but replace native pointers by IntPtr to handle the getValue and setValue methods correctly).
                this.locationType = this.locationType.BelongsToClassification(TypeClassifications.NativePointer)
                                        ? targetLocation.Module.Cache.GetIntrinsic(IntrinsicType.IntPtr)
                                        : this.locationType;

                ITypeSignature[] genericArguments = new[] 
                                                        {
                                                            this.locationType,
                                                        };

                this.abstractBindingTypeGenericMap = new GenericMap(targetLocation.Module, genericArguments, null);
                // For a location of type string, these become LocationBinding<string>,
                // LocationInterceptionArgsImpl<string>.TypedBinding and the
                // LocationInterceptionArgsImpl<string> constructor.
                this.abstractBindingType = this.parent.assets.LocationBindingType.GetGenericInstance(this.abstractBindingTypeGenericMap);
                this.bindingField = this.parent.assets.LocationInterceptionArgsImplTypedBindingField.GetGenericInstance(this.abstractBindingTypeGenericMap);
                this.handlerArgumentConstructor = this.parent.assets.LocationInterceptionArgsImplConstructor.GetGenericInstance(this.abstractBindingTypeGenericMap);
           }

            /// <summary>
            /// The getter and the setter whose advice is not ignored: the location pipeline adds a setter to a property
            /// that has none when the setter is intercepted.
            /// </summary>
            public MethodSemantics SupportedSemantics
            {
                get
                {
                    // If only the set advice has IgnoreAdvice, the result is Getter alone. If both
                    // have it, the result is None.
                    MethodSemantics semantics = MethodSemantics.None;
                    if ( (this.parent.getAdviceOpt & LocationInterceptionAdviceOptimizations.IgnoreAdvice) == 0 )
                        semantics |= MethodSemantics.Getter;
                    if ( (this.parent.setAdviceOpt & LocationInterceptionAdviceOptimizations.IgnoreAdvice) == 0 )
                        semantics |= MethodSemantics.Setter;
                    return semantics;
                }
            }

            /// <inheritdoc/>
            public override MethodBodyTransformationOptions GetOptions( MetadataDeclaration originalTargetElement, MethodSemantics semantic )
            {
                // UseBindingType is requested for every accessor this instance handles.
                MethodBodyTransformationOptions options = MethodBodyTransformationOptions.UseBindingType;

                LocationInterceptionAdviceOptimizations opt;

                switch ( semantic )
                {
                    case MethodSemantics.Getter:
                        opt = this.parent.getAdviceOpt;
                        break;

                    case MethodSemantics.Setter:
                        opt = this.parent.setAdviceOpt;
                        break;

                    default:
                        // Only Getter and Setter are handled. None or any other semantic throws.
                        throw ExceptionHelper.CreateInvalidEnumerationValueException( semantic, "semantic" );
                }

                // An ignored advice (IgnoreAdvice) needs a branch to the original body instead of the interception
                // code emitted by Implement.
                if ( (opt & LocationInterceptionAdviceOptimizations.IgnoreAdvice) != 0 )
                    options |= MethodBodyTransformationOptions.CreateBranch;


                return options;
            }

            public override void Implement(MethodBodyTransformationContext context)
            {
                // A field target is redirected to its property, so the cast expects a
                // PropertyDeclaration here.
                PropertyDeclaration targetProperty = (PropertyDeclaration)AspectInfrastructureTask.GetRedirectedDeclaration(this.targetLocation, true);

                MethodMapping methodMapping = context.MethodMapping;

                using (InstructionWriter instructionWriter = InstructionWriter.GetInstance())
                {
                    // Whichever accessor is implemented first creates the binding type. The other
                    // accessor finds it already set.
                    if (this.bindingTypeInfo == null)
                        this.bindingTypeInfo = CreateBindingType(context, targetProperty);

                    IMethod handler;
                    LocationInterceptionAdviceOptimizations optimizations;
                    IMethodSignature effectiveMethodSignature = context.MethodMapping.MethodSignature;
                    
                    // Get handler
                    switch ( context.MethodSemantic )
                    {
                        case MethodSemantics.Getter:
                            // The get handler is closed over this aspect instance's type. It stays
                            // null when the advice has no method.
                            handler = this.parent.getHandler == null
                                          ?
                                              null
                                          : this.parent.getHandler.GetInstance( this.AspectWeaverInstance.AspectType );
                            optimizations = this.parent.getAdviceOpt;
                            break;

                        case MethodSemantics.Setter:
                            handler = this.parent.setHandler == null
                                          ?
                                              null
                                          : this.parent.setHandler.GetInstance( this.AspectWeaverInstance.AspectType );
                            optimizations = this.parent.setAdviceOpt;

                            // The setter's signature without its last parameter, the value. For
                            // set_Item(int index, T value) only int index is kept. The Arguments
                            // object is built from this shorter signature.
                            ITypeSignature[] parameterTypes = new ITypeSignature[effectiveMethodSignature.ParameterCount - 1];
                            for ( int i = 0; i < parameterTypes.Length; i++ )
                                parameterTypes[i] = effectiveMethodSignature.GetParameterType( i );

                            // The rebuilt signature keeps the module, calling convention, return
                            // type and generic parameter count, so it differs only by the dropped
                            // value parameter.
                            effectiveMethodSignature = new MethodSignature( effectiveMethodSignature.Module, 
                                effectiveMethodSignature.CallingConvention, 
                                effectiveMethodSignature.ReturnType, parameterTypes, effectiveMethodSignature.GenericParameterCount );
                         
                            break;

                        default:
                            throw ExceptionHelper.CreateInvalidEnumerationValueException( context.MethodSemantic, "context.MethodSemantic" );
                    }

                    // If we have an event arg available to advices, we must store it to a local variable.
                    bool hasEventArgAdvice = methodMapping.AvailableContextItems.Contains( MethodMappingContextItem.LocationInterceptionAdviceArgs );

                    // Built from the effective signature, so for a setter the value does not end
                    // up among the packed arguments.
                    ArgumentsWriter argumentsWriter = ArgumentsWriter.GetArgumentsWriter( effectiveMethodSignature );

                    // Implement binding handler
                    RedirectInfo redirectInfo = ImplementBindingHandler( this.bindingTypeInfo, context.MethodSemantic, instructionWriter, methodMapping,
                                                                         this.handlerArgumentConstructor.DeclaringType );

                    // Create redirection to the binding handler.
                    if ( redirectInfo != null )
                    {
                        // Registers the binding handler's empty branching block with the pipeline,
                        // together with its leave target, mapping and return variable. The
                        // original accessor code can then be woven into the handler method.
                        MethodBodyTransformationRedirection redirection = new MethodBodyTransformationRedirection( redirectInfo.InstructionBlock,
                                                                                                                   redirectInfo.LeaveBranchTarget,
                                                                                                                   redirectInfo.MethodMapping,
                                                                                                                   redirectInfo.ReturnVariable );
                        context.AddRedirection( redirection );
                    }

                    // With IgnoreAdvice the advice does nothing, so an empty redirection is registered and
                    // no args object or handler call is emitted.
                    if ( (optimizations & LocationInterceptionAdviceOptimizations.IgnoreAdvice) != 0 )
                    {
                        context.AddRedirection( new MethodBodyTransformationRedirection() );
                        return;
                    }

                    // If there is no binding handler, we must avoid implementing the method, but we still want to show the method in 
                    // error reports. We then mark this method as having been fully implemented and replace by nop.
                    if ( redirectInfo == null )
                        context.TerminatePipeline();

                    // add the source symbol.
                    if ( context.MustAddSymJoinPoint )
                        AddSymJoinPoint( context.OriginalTargetElement, context.MethodSemantic, context.Ordinal,
                                         context.MethodSemantic == MethodSemantics.Getter ? this.getterSymAttributes : this.setterSymAttributes );

                    // An advice whose parameters are bound ([Binding], [LocationValue], [DeclarationIdentifier]...) is
                    // called with them instead of the args object.
                    AdviceInstance advice = context.MethodSemantic == MethodSemantics.Getter ? this.parent.advices.Get : this.parent.advices.Set;
                    // The direct path is taken only when the advice has no legacy args parameter,
                    // its AdviceInfo exists and it declares parameters. That path then returns
                    // without building the args object.
                    if ( !advice.HasLegacyParameter && advice.AdviceInfo != null && advice.AdviceInfo.HasParameter )
                    {
                        this.ImplementBoundParameters( context, advice, targetProperty, effectiveMethodSignature, instructionWriter );
                        return;
                    }

                    // Create try/finally.
                    InstructionBlock eventDispatchBlock, handlerInvocationWrapperBody, handlerInvocationWrapperFinallyBody, handlerInvocationWrapperEndBlock;

                    // A finally block is needed only to copy by-ref arguments back or to restore
                    // the previous binding in the args object. Without either, the call is emitted
                    // without try/finally.
                    if ( hasEventArgAdvice || methodMapping.MethodMappingInformation.HasByRefParameter )
                    {
                        eventDispatchBlock = context.InstructionBlock.AddChildBlock( null, NodePosition.After, null );
                        handlerInvocationWrapperBody = context.InstructionBlock.AddChildBlock( null, NodePosition.After, null );
                        handlerInvocationWrapperFinallyBody = context.InstructionBlock.AddChildBlock( null, NodePosition.After, null );
                        handlerInvocationWrapperEndBlock = context.InstructionBlock.AddChildBlock( null, NodePosition.After, null );
                        handlerInvocationWrapperBody.AddExceptionHandlerFinally( handlerInvocationWrapperFinallyBody, NodePosition.After, null );
                    }
                    else
                    {
                        // Without a finally, both finally and end blocks stay null. The null
                        // finally body later skips the leave and endfinally emission.
                        eventDispatchBlock = context.InstructionBlock.AddChildBlock( null, NodePosition.After, null );
                        handlerInvocationWrapperBody = context.InstructionBlock.AddChildBlock( null, NodePosition.After, null );
                        handlerInvocationWrapperFinallyBody = null;
                        handlerInvocationWrapperEndBlock = null;
                    }

                    // We always set InitLocalVariables because of some vilifying verifiers.
                    eventDispatchBlock.MethodBody.MaxStack = -1;
                    eventDispatchBlock.MethodBody.InitLocalVariables = true;


                    InstructionSequence instructionSequence =
                        eventDispatchBlock.AddInstructionSequence( null, NodePosition.After, null );
                    instructionWriter.AttachInstructionSequence( instructionSequence );

                    // Writer that loads this and the method arguments as the accessor's method
                    // mapping defines them.
                    MethodMappingWriter mappingWriter = methodMapping.CreateWriter();

                    // declare the args local
                    ILocalStorage eventArgsVariable = null;
                    // Receives the binding the args object held before, so the finally block can
                    // put it back after the advice returns or throws.
                    LocalVariableSymbol oldBindingVariable = context.InstructionBlock.DefineLocalVariable( this.abstractBindingType, DebuggerSpecialNames.GetVariableSpecialName( context.InstructionBlock.Domain, "oldBinding", DebuggerSpecialVariableKind.ShortLived ) );

                    // Emit the code to initialize the args object.
                    this.parent.adviceArgsBuilder.EmitStoreAdviceArgsToLocal( this.AspectWeaverInstance, 
                        instructionWriter, 
                        argumentsWriter, 
                        mappingWriter, 
                        redirectInfo != null ? redirectInfo.MethodMapping : null, 
                        (optimizations & LocationInterceptionAdviceOptimizations.IgnoreGetLocation) == 0,
                        (optimizations & LocationInterceptionAdviceOptimizations.IgnoreGetDeclarationIdentifier) == 0,
                        targetProperty,
                        (MetadataDeclaration) this.targetLocation,
                        targetProperty.DeclaringType.GetGenericInstance( methodMapping.GenericMap ), 
                        ref eventArgsVariable, 
                        oldBindingVariable, 
                        handlerArgumentConstructor, this.bindingField,
                        this.bindingTypeInfo.SingletonField.GetGenericInstance(this.bindingTypeInfo.BindingToCalledGenericMap) );

                    // For setters, set the event args value too.
                    if ( context.MethodSemantic == MethodSemantics.Setter )
                    {
                        // For a setter, args.TypedValue receives the incoming value. That value is
                        // the last parameter of the full, not the effective, method signature.
                        eventArgsVariable.EmitLoad( instructionWriter );

                        mappingWriter.EmitLoadArgument( methodMapping.MethodSignature.ParameterCount - 1, instructionWriter );


                        instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, this.parent.assets.LocationInterceptionArgsImplValueField.GetGenericInstance( this.abstractBindingTypeGenericMap ) );
                    }

                    // Set the locationName and the locationFullName
                    this.parent.adviceArgsBuilder.EmitSetLocationProperties( this.AspectWeaverInstance, instructionWriter, eventArgsVariable, targetProperty, false,
                                                                            (optimizations & LocationInterceptionAdviceOptimizations.IgnoreGetLocationFullName) == 0,
                                                                            (optimizations & LocationInterceptionAdviceOptimizations.IgnoreGetLocationName) == 0 );

                    // Asserts that a handler exists before its call is emitted. The ignored-advice
                    // case has already returned above.
                    Assertion.AssumeNotNull( handler );

                    instructionWriter.DetachInstructionSequence();

                    // Define instruction sequence for before try.
                    instructionSequence = handlerInvocationWrapperBody.AddInstructionSequence( null, NodePosition.After, null );
                    instructionWriter.AttachInstructionSequence( instructionSequence );

                    // Call handler.
                    this.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( instructionWriter, mappingWriter );
                    eventArgsVariable.EmitLoad( instructionWriter );


                    // A sealed handler is called directly. Otherwise callvirt lets an override in
                    // the aspect run.
                    instructionWriter.EmitInstructionMethod(handler.IsSealed ? OpCodeNumber.Call : OpCodeNumber.Callvirt, handler);

                    // Copy the value back to the retval.
                    if (context.MethodSemantic == MethodSemantics.Getter)
                    {
                        // For a getter, the method's return variable receives args.TypedValue
                        // after the advice has run, so whatever the advice stored there is
                        // returned.
                        eventArgsVariable.EmitLoad( instructionWriter );
                        instructionWriter.EmitInstructionField(OpCodeNumber.Ldfld, this.parent.assets.LocationInterceptionArgsImplValueField.GetGenericInstance(this.abstractBindingTypeGenericMap));
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, context.ReturnValueVariable);
                    }

                    // Branch to endwrapper
                    if (handlerInvocationWrapperFinallyBody != null)
                    {
                        // A protected try region can only be exited with leave. The target is a
                        // new sequence in the end block placed after the finally.
                        instructionWriter.EmitBranchingInstruction( OpCodeNumber.Leave,
                                                                    handlerInvocationWrapperEndBlock.AddInstructionSequence( null, NodePosition.After,
                                                                                                                      null ) );
                        instructionWriter.DetachInstructionSequence();

                        // Define handler invocation wrapper code (finally body).

                        // add instructions after 
                        instructionSequence =
                            handlerInvocationWrapperFinallyBody.AddInstructionSequence( null, NodePosition.After, null );
                        instructionWriter.AttachInstructionSequence( instructionSequence );

                        if ( methodMapping.MethodMappingInformation.HasByRefParameter )
                        {
                            // Copy +ref back from local variables to arguments that are specified as byref.
                            argumentsWriter.EmitRestoreOutputArguments( mappingWriter, instructionWriter );
                        }

                        // Restore the old binding in the event args.
                        if (hasEventArgAdvice)
                        {
                            // Writes the saved old binding back into args.TypedBinding. A binding
                            // swapped in before the advice call is then undone even when the
                            // advice throws.
                            eventArgsVariable.EmitLoad( instructionWriter );
                            instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, oldBindingVariable);
                            instructionWriter.EmitInstructionField(OpCodeNumber.Stfld, this.bindingField );
                        }

                        // Emit an endfinally statement marking the end of the try block.
                        instructionWriter.EmitInstruction(OpCodeNumber.Endfinally);
                    }

                    instructionWriter.DetachInstructionSequence();
                }
            }

            /// <summary>
            /// Creates the binding type named after the property, with the location type as its
            /// generic argument.
            /// </summary>
            private LocationBindingTypeBuilder CreateBindingType(MethodBodyTransformationContext context, PropertyDeclaration targetProperty)
            {
                return LocationBindingTypeBuilder.CreateLocationBindingType( this.AspectWeaverInstance, context, targetProperty.Name,
                                                                             new GenericMap( targetProperty.Module, new[] { this.locationType }, null ), targetProperty );
            }

            /// <summary>
            /// Calls an advice whose parameters are bound: the aspect, then each parameter as its binding loads it (the
            /// location value the setter is given, the location's binding, its identifier...), the advice method
            /// instantiated for the location.
            /// </summary>
            private void ImplementBoundParameters( MethodBodyTransformationContext context, AdviceInstance advice, PropertyDeclaration targetProperty,
                                                   IMethodSignature effectiveMethodSignature, InstructionWriter instructionWriter )
            {
                MethodMapping methodMapping = context.MethodMapping;
                // The advice method is specified against the effective signature, which has no
                // setter value, and against LocationBinding<T> for the location type.
                GenericMethodReference handlerSpec = advice.GetAdviceMethodSpec( this.AspectWeaverInstance, new PointcutMatch( targetProperty ),
                                                                                 effectiveMethodSignature, this.abstractBindingType );

                // The call goes into a new child block of the accessor body, with local
                // initialization on as in the main path.
                InstructionBlock block = context.InstructionBlock.AddChildBlock( null, NodePosition.After, null );
                block.MethodBody.MaxStack = -1;
                block.MethodBody.InitLocalVariables = true;
                instructionWriter.AttachInstructionSequence( block.AddInstructionSequence( null, NodePosition.After, null ) );
                MethodMappingWriter mappingWriter = methodMapping.CreateWriter();

                // Fresh binding state for the advice group. Parameter bindings that share an
                // attribute kind share their state through this bag.
                AdviceParameterBindingStateBag stateBag = this.parent.advices.AdviceGroup.CreateAdviceParameterBindingInstances();
                LocationValueAdviceParameterBinding valueBinding = null;
                foreach ( AdviceParameterBinding parameter in advice.AdviceInfo.GetParameters() )
                {
                    // Only the location-value binding needs setup before the call. For a setter it
                    // is filled with the incoming value, read from the full signature's last
                    // parameter.
                    if ( parameter is LocationValueAdviceParameterBinding locationValue )
                    {
                        valueBinding = locationValue;
                        valueBinding.Initialize( methodMapping, targetProperty, block.MethodBody, stateBag.GetState<LocationValueAttribute>() );

                        if ( context.MethodSemantic == MethodSemantics.Setter )
                        {
                            valueBinding.EmitStoreValue( instructionWriter, stateBag.GetState<LocationValueAttribute>(),
                                                         w => mappingWriter.EmitLoadArgument( methodMapping.MethodSignature.ParameterCount - 1, w ) );
                        }
                    }
                }

                // A static advice gets no aspect instance on the stack.
                if ( !handlerSpec.Method.IsStatic )
                    this.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( instructionWriter, mappingWriter );

                // Loads each bound parameter in the advice's declared order. The binding singleton
                // field is passed for parameters that ask for the location's binding.
                stateBag.EmitLoadParameters( advice.AdviceInfo,
                                             new AdviceParameterBindingEmitContext
                                             {
                                                 AspectWeaverInstance = this.AspectWeaverInstance,
                                                 TargetDeclaration = targetProperty,
                                                 OriginalTargetDeclaration = (MetadataDeclaration) this.targetLocation,
                                                 InstructionWriter = instructionWriter,
                                                 MethodMappingWriter = mappingWriter,
                                                 BindingField = this.bindingTypeInfo.SingletonField.GetGenericInstance( this.bindingTypeInfo.BindingToCalledGenericMap )
                                             } );

                // The opcode comes from the advice method itself. The method is closed with the
                // accessor mapping's generic map so that it matches generic declaring types.
                instructionWriter.EmitInstructionMethod( handlerSpec.Method.GetCallOpCode(), handlerSpec.GetInstance( targetProperty.Module, methodMapping.GenericMap ) );

                // A getter returns the value the advice left in the location value.
                if ( context.MethodSemantic == MethodSemantics.Getter && valueBinding != null )
                {
                    valueBinding.EmitLoadValue( instructionWriter, stateBag.GetState<LocationValueAttribute>() );
                    instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, context.ReturnValueVariable );
                }

                instructionWriter.DetachInstructionSequence();
            }

            /// <summary>
            /// Adds a GetValue or SetValue method to the binding type. A getter's body only returns
            /// a local, and a setter's body only returns. It hands back a RedirectInfo: the empty
            /// branching block receives the redirected original code, which leaves to the body
            /// sequence. Returns null when the binding type already has that method.
            /// </summary>
            private RedirectInfo ImplementBindingHandler(LocationBindingTypeBuilder bindingTypeInfo, MethodSemantics semantic,
                                                         InstructionWriter instructionWriter, MethodMapping methodMapping, 
                                                         ITypeSignature aspectArgsType)
            {
                // Create method definition. A binding type gets only one GetValue and one SetValue; when it already exists,
                // no new redirection is produced and null tells Implement to stop the pipeline for this body.
                ITypeSignature bindingLocationType = this.locationType.MapGenericArguments( bindingTypeInfo.CurrentToBindingGenericMap );
                // Maps the location type into the binding type's own generic parameters, so the
                // handler's signature uses the binding's type arguments.
                MethodDefDeclaration method = bindingTypeInfo.CreateHandlerMethod( semantic, bindingLocationType );
                if ( method == null )
                    return null;

                ModuleDeclaration module = method.Module;

                // Create the method body.
                method.MethodBody = new MethodBodyDeclaration();

                method.MethodBody.RootInstructionBlock = method.MethodBody.CreateInstructionBlock();
                
                
                ITypeSignature argumentsType = module.Cache.GetType(typeof(Arguments));

                // Create an arguments writer for this method.
                ArgumentsWriter argumentsWriter = ArgumentsWriter.GetArgumentsWriter(methodMapping.MethodSignature, 0,
                                                                                     semantic == MethodSemantics.Setter
                                                                                         ? 1
                                                                                         : 0);
                // Inside the handler, the Arguments object is the third argument (ldarg.2). The
                // per-instance mapping reads the accessor's parameters from it.
                argumentsWriter.SetLoadArgumentsAction( writer => writer.EmitInstruction(OpCodeNumber.Ldarg_2),
                                                        argumentsType );
                
                // Create the perinstance method mapping.
                MethodMapping perInstanceMethodMapping;
                 
                // A getter uses the plain location mapping. A setter uses the mapping that loads
                // the value from ldarg.3. Both start with no generic map.
                if ( semantic == MethodSemantics.Getter )
                    perInstanceMethodMapping = new LocationInterceptionMethodMapping( methodMapping, null, argumentsWriter, aspectArgsType, this.parent.assets.LocationInterceptionArgsGetLocationMethod );
                else
                    perInstanceMethodMapping = new LocationInterceptionSetterMethodMapping( methodMapping, null, argumentsWriter,aspectArgsType, this.parent.assets.LocationInterceptionArgsGetLocationMethod );


                // Define instruction blocks.
                InstructionBlock branchingBlock = method.MethodBody.RootInstructionBlock.AddChildBlock( null, NodePosition.After, null );
                // Its sequence becomes the leave target of the redirected code, so control reaches
                // the load-and-return emitted below.
                InstructionBlock bodyBlock = method.MethodBody.RootInstructionBlock.AddChildBlock( null, NodePosition.After, null );
                InstructionSequence bodySequence = bodyBlock.AddInstructionSequence( null, NodePosition.After, null );

                instructionWriter.AttachInstructionSequence( bodySequence );

                LocalVariableSymbol returnVariable;

                if ( semantic == MethodSemantics.Getter )
                {
                    // The redirected getter code stores its result in this local, and the handler
                    // returns it. A setter has no return variable.
                    returnVariable = method.MethodBody.RootInstructionBlock.DefineLocalVariable( bindingLocationType, DebuggerSpecialNames.GetReturnValueVariableName( module.Domain ) );
                    instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, returnVariable );
                }
                else
                {
                    returnVariable = null;
                }

                instructionWriter.EmitInstruction( OpCodeNumber.Ret );
               
                instructionWriter.DetachInstructionSequence();

                // Argument order matches the redirection built in Implement: block, leave target,
                // mapping, return variable.
                return new RedirectInfo( branchingBlock, bodySequence, perInstanceMethodMapping, returnVariable );
            }

        }

        #endregion
    }
}
