/*
 * Reroutes an event's add, remove and raise paths through a generated broker, so that handlers are
 * invoked through an interceptor. EnableEventBroker creates one instance per event and stores it
 * as a tag on the event. EmitTypes adds nested Broker and Interceptor types, a broker field and an
 * invoke method to the event's declaring type, then registers the instance as the body
 * transformation of the add/remove accessors and of the invoke method. Implement rewrites each
 * accessor so it calls the broker's AddHandler or RemoveHandler, and moves the rest of the
 * accessor's pipeline into the interceptor's Subscribe or Unsubscribe. There the handler argument
 * becomes a delegate to Intercept, which packs its arguments and hands them to OnHandlerInvoked,
 * which calls the invoke method.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Collections;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;


namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// One instance serves one event. Its generated-member fields are filled by EmitTypes in a
    /// fixed order and later read by Implement, by the nested mapping and by the initialization
    /// client, so Implement must not run before EmitTypes has completed.
    /// </summary>
    internal sealed class EventBrokerTransformationInstance : IDependencyTransformationInstance, IMethodBodyTransformationInstance
    {
        /// <summary>
        /// Key under which the instance is stored on the event; EnableEventBroker checks it so each
        /// event gets at most one instance, and GetInvokeMethod reads it back.
        /// </summary>
        private static readonly TagId eventBrokerTagId = TagId.Register("819223E2-7637-4F18-A61C-D612A65A263B");

        /// <summary>
        /// Nested type derived from SafeEventBroker, created first in EmitTypes because the broker
        /// field and the broker constructor both need it.
        /// </summary>
        private TypeDefDeclaration brokerType;
        /// <summary>
        /// Broker constructor taking the declaring object; the initialization client calls it with
        /// null for a static event and with this otherwise.
        /// </summary>
        private MethodDefDeclaration eventBrokerConstructor;
        /// <summary>
        /// Nested type derived from EventInterceptor; it receives the interceptor constructor,
        /// OnHandlerInvoked, Intercept and later Subscribe and Unsubscribe.
        /// </summary>
        private TypeDefDeclaration interceptorType;
        /// <summary>
        /// Interceptor constructor taking the declaring object and the handler; only
        /// CreateInterceptor calls it.
        /// </summary>
        private MethodDefDeclaration interceptorConstructor;

        /// <summary>
        /// Method with the delegate's own signature; every delegate that the rewritten accessors
        /// subscribe is built from a pointer to it.
        /// </summary>
        private MethodDefDeclaration interceptMethod;
        private readonly EventDeclaration targetEvent;
        private readonly ModuleDeclaration module;
        /// <summary>
        /// Two-parameter constructor of the event's delegate type, instantiated over
        /// delegateGenericMap; it is used with newobj after ldarg_0 and ldftn Intercept.
        /// </summary>
        private readonly IMethod delegateConstructor;
        /// <summary>
        /// Invoke method of the event's delegate type; its parameters and return type shape the
        /// invoke method, Intercept and OnHandlerInvoked.
        /// </summary>
        private readonly IMethod delegateInvokeMethod;
        /// <summary>
        /// Generated method on the declaring type that casts a Delegate to the event type and calls
        /// Invoke; it is registered as the event's Fire member.
        /// </summary>
        private MethodDefDeclaration invokeHandlerMethod;
        /// <summary>
        /// Set by CreateInvokeHandlerMethod and read by OnHandlerInvoked and Intercept, so both
        /// must be created after it.
        /// </summary>
        private bool delegateHasVoidReturnType;
        /// <summary>
        /// Field on the event's declaring type holding the broker; static exactly when the event is
        /// static.
        /// </summary>
        private FieldDefDeclaration eventBrokerInstanceField;
        private MethodDefDeclaration onHandlerInvokedMethod;
        /// <summary>
        /// Left null unless the event type is a generic instance; in both cases it is passed to
        /// GetGenericInstance for Invoke and for the delegate constructor.
        /// </summary>
        private readonly GenericMap delegateGenericMap;

        /// <summary>
        /// Obtained through the module cache, so events of the same module can share one set of
        /// lookups.
        /// </summary>
        private readonly Assets assets;
        private readonly AspectInfrastructureTask aspectInfrastructureTask;


        /// <summary>
        /// Only resolves what later steps need: the assets, the generic map of the event type and
        /// the delegate's Invoke and constructor. No code is emitted here; that is left to
        /// EmitTypes.
        /// </summary>
        public EventBrokerTransformationInstance(EventDeclaration targetEvent, AspectInfrastructureTask aspectInfrastructureTask)
        {
            this.aspectInfrastructureTask = aspectInfrastructureTask;
            this.targetEvent = targetEvent;
            this.module = targetEvent.Module;

            this.assets = this.module.Cache.GetItem(() => new Assets(this.module));

            // For a non-generic event type the map stays null and the definitions found below are
            // instantiated with that null map.
            if (this.targetEvent.EventType.IsGenericInstance)
                this.delegateGenericMap = this.targetEvent.EventType.GetGenericContext(GenericContextOptions.None);

            this.delegateInvokeMethod =
                this.module.FindMethod(targetEvent.EventType.GetTypeDefinition(), "Invoke").GetGenericInstance(this.delegateGenericMap);
            // The count 2 selects the delegate constructor with two parameters, matching the
            // target-object plus method-pointer pair pushed in EmitLoadArgument.
            this.delegateConstructor =
                this.module.FindMethod(targetEvent.EventType.GetTypeDefinition(), ".ctor", 2).GetGenericInstance(this.delegateGenericMap);

        }

        /// <summary>
        /// Returns the generated invoke method for an event whose broker is enabled; throws
        /// InvalidOperationException when EnableEventBroker has not yet run for that event.
        /// </summary>
        public static MethodDefDeclaration GetInvokeMethod(EventDeclaration targetEvent)
        {
            if (targetEvent.GetTag<EventBrokerTransformationInstance>(eventBrokerTagId) == null)
                throw new InvalidOperationException("Event broker must be already enabled at the time you call 'GetInvokeMethod()'.");

            EventBrokerTransformationInstance instance = targetEvent.GetTag<EventBrokerTransformationInstance>(eventBrokerTagId);
            return instance.invokeHandlerMethod;
        }


        /// <summary>
        /// Idempotent per event: the first call builds the instance and all generated members, and
        /// later calls find the tag and do nothing. The tag is set only after EmitTypes returns, so
        /// if EmitTypes throws, no tag is left on the event.
        /// </summary>
        public static void EnableEventBroker(AspectInfrastructureTask task, EventDeclaration targetEvent)
        {
            EventBrokerTransformationInstance instance = targetEvent.GetTag<EventBrokerTransformationInstance>(eventBrokerTagId);

            if (instance == null)
            {
                instance = new EventBrokerTransformationInstance(targetEvent, task);
                instance.EmitTypes(task);

                targetEvent.SetTag(eventBrokerTagId, instance);
            }

        }

        /// <summary>
        /// Dispatches by accessor kind: add and remove accessors are rewritten to go through the
        /// broker, the invoke method registered as Fire is redirected with a Fire mapping, and any
        /// other semantic throws.
        /// </summary>
        public void Implement(MethodBodyTransformationContext context)
        {
            switch (context.MethodSemantic)
            {
                case MethodSemantics.AddOn:
                case MethodSemantics.RemoveOn:
                    this.ImplementBindingSubscribeHandler(context);
                    break;

                case MethodSemantics.Fire:
                    this.ImplementBindingInvokeHandler(context);
                    break;

                default:
                    throw ExceptionHelper.CreateInvalidEnumerationValueException(context.MethodSemantic, "context.MethodSemantic");
            }
        }

        private void ImplementBindingInvokeHandler(MethodBodyTransformationContext context)
        {
            // The rest of the pipeline for the invoke method continues in the same block through a
            // Fire mapping, which loads this (or null for a static event) and arguments straight
            // from the invoke method's own parameters.
            context.AddRedirection(context.InstructionBlock, context.LeaveBranchTarget,
                new EventBrokerMethodMapping(context.MethodMapping, this, MethodSemantics.Fire), context.ReturnValueVariable);

            aspectInfrastructureTask.Project.GetService<IDebuggerExtensibilityService>(true).MoveMethodBody(this.interceptMethod, context.InstructionBlock.MethodBody.Method);
        }

        /// <summary>
        /// Wraps the mapping of the method being transformed, keeping its signature, generic map
        /// and value-type flags but changing how the instance and arguments are loaded. With Fire
        /// the code stays in the declaring type's invoke method; with AddOn or RemoveOn it runs
        /// inside the interceptor's Subscribe or Unsubscribe, where ldarg_0 is the interceptor.
        /// </summary>
        private sealed class EventBrokerMethodMapping : MethodMapping
        {
            private readonly EventBrokerTransformationInstance parent;
            private readonly MethodSemantics semantic;
            private readonly MethodMapping underlying;

            public EventBrokerMethodMapping(MethodMapping underlying, EventBrokerTransformationInstance parent, MethodSemantics semantics)
                : base(underlying.Task, underlying.MethodMappingInformation)
            {
                // Compares the module known to the base class with the wrapped mapping's module
                // and throws ModuleMismatchException if they differ.
                if (this.Module != underlying.Module)
                    throw new Binary.Exceptions.ModuleMismatchException();

                this.underlying = underlying;
                this.parent = parent;
                this.semantic = semantics;
            }

            public override MethodMappingWriter CreateWriter()
            {
                return new Writer(this);
            }

            /// <summary>
            /// Writer the redirected code uses to load the instance and arguments; the mode comes
            /// from the semantic stored in the parent mapping.
            /// </summary>
            private class Writer : MethodMappingWriter
            {
                private readonly EventBrokerMethodMapping parent;

                public Writer(EventBrokerMethodMapping parent)
                    : base(parent)
                {
                    this.parent = parent;
                }

                /// <summary>
                /// Fire: the invoke method lives on the declaring type, so ldarg_0 is already the
                /// instance, and a static event pushes null instead. AddOn/RemoveOn: ldarg_0 is the
                /// interceptor, so its Instance getter is called and, when cast is requested, the
                /// result is cast to the declaring type.
                /// </summary>
                public override void EmitLoadInstance(bool cast, InstructionWriter instructionWriter)
                {
                    if (this.parent.semantic == MethodSemantics.Fire)
                    {
                        if (this.parent.parent.targetEvent.IsStatic)
                        {
                            instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);
                        }
                        else
                        {
                            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                        }
                    }
                    else
                    {
                        instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                        instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.parent.parent.assets.EventInterceptorGetInstanceMethod);
                        if (cast)
                            instructionWriter.EmitInstructionType(OpCodeNumber.Castclass, this.parent.parent.targetEvent.DeclaringType.GetCanonicalGenericInstance());
                    }
                }

                /// <summary>
                /// Writing back the instance or context items is not supported in either mode;
                /// these members always throw NotSupportedException.
                /// </summary>
                public override void EmitStoreInstance(bool cast, InstructionWriter writer, Action<InstructionWriter> loadValueAction)
                {
                    throw new NotSupportedException();
                }

                public override void EmitStoreContextItemIntoLocal(MethodMappingContextItem methodMappingContextItem, InstructionWriter instructionWriter, ref ILocalStorage local, out bool mayBeNull)
                {
                    throw new NotSupportedException();
                }

                /// <summary>
                /// Fire: arguments come from the invoke method's own parameters, shifted by one for
                /// the implicit this on an instance method, and by-ref parameters are dereferenced
                /// through their naked type. Example: on an instance method, index 2 becomes ldarg
                /// 3.
                /// </summary>
                public override void EmitLoadArgument(int index, InstructionWriter instructionWriter)
                {
                    if (this.parent.semantic == MethodSemantics.Fire)
                    {
                        var actualIndex = this.parent.MethodMappingInformation.IsStatic ? index : index + 1;
                        instructionWriter.EmitInstructionInt16(OpCodeNumber.Ldarg, (short)actualIndex);

                        // By-ref parameters hold an address, so load-indirect replaces it with the
                        // value the caller expects.
                        var parameterType = this.MethodMapping.MethodSignature.GetParameterType(index);
                        if (parameterType.IsByRef())
                        {
                            instructionWriter.EmitInstructionLoadIndirect(parameterType.GetNakedType(
                                TypeNakingOptions.IgnoreCustomModifiers | TypeNakingOptions.IgnoreManagedPointers));
                        }
                    }
                    else
                    {
                        // Accessors carry a single value argument, so any index other than 0 is
                        // out of range.
                        if (index != 0)
                            throw new ArgumentOutOfRangeException(nameof(index));

                        // Instead of the caller's handler, the accessor code receives a new
                        // delegate of the event type whose target is this interceptor and whose
                        // method is Intercept.
                        instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                        instructionWriter.EmitInstructionMethod(OpCodeNumber.Ldftn, this.parent.parent.interceptMethod.GetCanonicalGenericInstance());
                        instructionWriter.EmitInstructionMethod(OpCodeNumber.Newobj, this.parent.parent.delegateConstructor);
                    }
                }

                /// <summary>
                /// Fire: pushes the by-ref parameter's address, then the value produced by
                /// getValueAction, then stores indirectly through the parameter's naked type. Any
                /// other semantic throws NotSupportedException.
                /// </summary>
                public override void EmitStoreByRefArgument(int index, Action<InstructionWriter> getValueAction, InstructionWriter instructionWriter)
                {
                    if (this.parent.semantic == MethodSemantics.Fire)
                    {
                        var actualIndex = this.parent.MethodMappingInformation.IsStatic ? index : index + 1;
                        instructionWriter.EmitInstructionInt16(OpCodeNumber.Ldarg, (short)actualIndex);
                        getValueAction(instructionWriter);
                        instructionWriter.EmitInstructionStoreIndirect(this.parent.MethodSignature.GetParameterType(index).GetNakedType(
                            TypeNakingOptions.IgnoreCustomModifiers | TypeNakingOptions.IgnoreManagedPointers));
                    }
                    else
                    {
                        throw new NotSupportedException();
                    }
                }
            }

            public override GenericMap GenericMap
            {
                get { return this.underlying.GenericMap; }
            }

            public override IMethodSignature MethodSignature
            {
                get { return this.underlying.MethodSignature; }
            }

            /// <summary>
            /// The instance produced by EmitLoadInstance is of the declaring type in both modes, so
            /// the instance type is that type's canonical generic instance rather than the
            /// interceptor.
            /// </summary>
            public override ITypeSignature InstanceType
            {
                get { return this.parent.targetEvent.DeclaringType.GetCanonicalGenericInstance(); }
            }

            public override bool IsValueType
            {
                get { return this.underlying.IsValueType; }
            }

            public override ITypeSignature InstanceValueType
            {
                get { return this.underlying.InstanceValueType; }
            }
        }

        /// <summary>
        /// Builds Interceptor.OnHandlerInvoked(Delegate handler, Arguments arguments), which
        /// returns object. It unpacks the Arguments into the invoke method's parameters, calls the
        /// invoke method, and boxes the result; a void delegate returns null instead. It needs
        /// invokeHandlerMethod and delegateHasVoidReturnType, so it must run after
        /// CreateInvokeHandlerMethod, and Intercept calls it.
        /// </summary>
        private void CreateOnHandlerInvokedMethods(InstructionWriter instructionWriter)
        {
            IMethod invokeHandlerMethodInstance = this.invokeHandlerMethod.GetCanonicalGenericInstance();
            this.onHandlerInvokedMethod = new MethodDefDeclaration
            {
                Attributes = MethodAttributes.HideBySig | MethodAttributes.Private,
                CallingConvention = CallingConvention.HasThis,
                Name = "OnHandlerInvoked"
            };

            this.interceptorType.Methods.Add(this.onHandlerInvokedMethod);

            this.onHandlerInvokedMethod.ReturnParameter =
                ParameterDeclaration.CreateReturnParameter(this.module.Cache.GetIntrinsic(IntrinsicType.Object));

            // Parameter 0 is the handler and parameter 1 the Arguments; with this, the Arguments
            // object is ldarg_2.
            var handlerParameter = new ParameterDeclaration(0, "handler", this.assets.DelegateType);
            this.onHandlerInvokedMethod.Parameters.Add(handlerParameter);

            var argumentsPArameter = new ParameterDeclaration(1, "arguments", this.assets.ArgumentsType);
            this.onHandlerInvokedMethod.Parameters.Add(argumentsPArameter);

            this.onHandlerInvokedMethod.MethodBody = new MethodBodyDeclaration();
            this.onHandlerInvokedMethod.MethodBody.RootInstructionBlock = this.onHandlerInvokedMethod.MethodBody.CreateInstructionBlock();
            // This child block holds the call. When by-ref temporaries are needed, it becomes the
            // protected block of a try/finally.
            InstructionBlock rootInstructionBlock =
                this.onHandlerInvokedMethod.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);

            InstructionSequence beginBody = rootInstructionBlock.AddInstructionSequence(null, NodePosition.After, null);
            instructionWriter.AttachInstructionSequence(beginBody);
            // A StepInto point on a nop gives the debugger a stop on entry; everything after it is
            // marked hidden.
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.StepInto);
            instructionWriter.EmitInstruction(OpCodeNumber.Nop);

            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

            // Prepare routine and arguments.
            if (!this.targetEvent.IsStatic)
            {
                // For an instance event the invoke method needs a receiver, so the interceptor's
                // Instance is read and cast to the declaring type; a static invoke method takes
                // none.
                instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.assets.EventInterceptorGetInstanceMethod);
                instructionWriter.EmitInstructionType(OpCodeNumber.Castclass, this.targetEvent.DeclaringType.GetCanonicalGenericInstance());
            }

            // The handler argument becomes the invoke method's first parameter, pushed before the
            // delegate parameters.
            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_1);
            // The loop below reads invoke parameter types at i + 1 because invoke parameter 0 is
            // the handler, while the arguments writer is addressed by delegate parameter index i.
            ArgumentsWriter argsWriter = ArgumentsWriter.GetArgumentsWriter(new MethodSignature(this.invokeHandlerMethod, 1, 0));

            // Every argument is read from the Arguments object passed in ldarg_2.
            argsWriter.SetLoadArgumentsAction(writer => writer.EmitInstruction(OpCodeNumber.Ldarg_2),
                                              argumentsPArameter.ParameterType);

            // Add "ref". For "ref" parameters, we need to load their address and keep it in a temporary variable (restore of output parameters happens later).
            LocalVariableSymbol[] byRefTemporaries = null;
            // Pushes one value per delegate parameter, in order. Example: for a delegate (int a,
            // ref string b), a is loaded by value, and b is passed either as an address into the
            // Arguments storage or as the address of a temporary local.
            for (int i = 0; i < this.delegateInvokeMethod.ParameterCount; i++)
            {
                ITypeSignature parameterType = invokeHandlerMethodInstance.GetParameterType(i + 1);
                if (parameterType.IsByRef())
                {
                    // When the arguments writer can give an address directly, the callee writes
                    // into the Arguments storage itself and no copy-back is needed.
                    if (argsWriter.CanLoadArgumentAddress)
                    {
                        argsWriter.EmitLoadArgumentAddress(i, instructionWriter);
                    }
                    else
                    {
                        // The array is allocated on first need and sized by the delegate's
                        // parameter count. It stays null when no temporary is used, and that
                        // decides below whether a try/finally is emitted.
                        if (byRefTemporaries == null)
                            byRefTemporaries = new LocalVariableSymbol[this.delegateInvokeMethod.ParameterCount];

                        LocalVariableSymbol parameterTemporary =
                            this.onHandlerInvokedMethod.MethodBody.RootInstructionBlock.DefineLocalVariable(parameterType, argVariableName.Value);

                        byRefTemporaries[i] = parameterTemporary;

                        // The current value is copied into the temporary and its address is
                        // passed, so the callee's writes land in the local until the finally block
                        // copies them back.
                        argsWriter.EmitLoadArgument(i, instructionWriter);
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, parameterTemporary);
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, parameterTemporary);
                    }
                }
                else
                {
                    argsWriter.EmitLoadArgument(i, instructionWriter);
                }
            }

            // Invoke the delegate
            instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, invokeHandlerMethodInstance);
            // The result is converted to object to match OnHandlerInvoked's return type; a void
            // delegate yields null instead.
            if (!this.delegateHasVoidReturnType)
            {
                instructionWriter.EmitConvertToObject(invokeHandlerMethodInstance.ReturnType);
            }
            else
            {
                instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);
            }

            // Only with temporaries: the call becomes a try block whose finally writes each
            // temporary back into the Arguments object, so by-ref values are kept even if the
            // handler throws. The result is saved in a local before leave, because leave empties
            // the evaluation stack, and it is reloaded after the handler.
            if (byRefTemporaries != null)
            {
                InstructionBlock endBody = this.onHandlerInvokedMethod.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);
                rootInstructionBlock.AddExceptionHandlerFinally(endBody, NodePosition.After);

                // Exit block placed after the finally; the leave from the try body targets its
                // sequence.
                InstructionBlock tightExitBlock = this.onHandlerInvokedMethod.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);
                InstructionSequence tightExitSequence = tightExitBlock.AddInstructionSequence(null, NodePosition.After, null);
                InstructionSequence endBodySequence = endBody.AddInstructionSequence(null, NodePosition.After, null);

                LocalVariableSymbol returnValueTemporary;
                if (this.delegateHasVoidReturnType)
                {
                    returnValueTemporary = null;
                }
                else
                {
                    // Typed as object, the return type of OnHandlerInvoked, because the value on
                    // the stack is already boxed.
                    returnValueTemporary = this.onHandlerInvokedMethod.MethodBody.RootInstructionBlock.DefineLocalVariable(this.onHandlerInvokedMethod.ReturnParameter.ParameterType, "returnValue");
                    instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, returnValueTemporary);
                }

                instructionWriter.EmitBranchingInstruction(OpCodeNumber.Leave, tightExitSequence);
                instructionWriter.DetachInstructionSequence();

                instructionWriter.AttachInstructionSequence(endBodySequence);
                instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                // Only slots that received a temporary are written back; by-ref arguments passed
                // by address need no copy.
                for (int i = 0; i < byRefTemporaries.Length; i++)
                {
                    if (byRefTemporaries[i] != null)
                    {
                        // EmitStoreArgument runs the lambda as a callback; the copy gives the
                        // lambda its own index instead of the loop variable.
                        var i1 = i;   // copy to an immutable variable
                        argsWriter.EmitStoreArgument(i, instructionWriter, inst => inst.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, byRefTemporaries[i1]));
                    }
                }


                instructionWriter.EmitInstruction(OpCodeNumber.Endfinally);
                instructionWriter.DetachInstructionSequence();

                instructionWriter.AttachInstructionSequence(tightExitSequence);
                instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                // With a void delegate nothing was saved, so null is pushed to keep the object
                // return.
                if (returnValueTemporary != null)
                {
                    instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, returnValueTemporary);
                }
                else
                {
                    instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);
                }
            }

            // Both paths end with one object on the stack, either straight from the call or from
            // the exit block.
            instructionWriter.EmitInstruction(OpCodeNumber.Ret);
            instructionWriter.DetachInstructionSequence();
        }



        /// <summary>
        /// Rewrites an add or remove accessor: the new body passes the caller's handler to the
        /// broker's AddHandler or RemoveHandler and leaves. Whatever the pipeline would run next,
        /// including the accessor's own code, is redirected into the interceptor's Subscribe or
        /// Unsubscribe, where through EventBrokerMethodMapping it adds or removes a delegate to
        /// Intercept instead of the caller's handler.
        /// </summary>
        private void ImplementBindingSubscribeHandler(MethodBodyTransformationContext context)
        {
            using (InstructionWriter writer = InstructionWriter.GetInstance())
            {
                // The new sequence is appended to the accessor's block and ends with a branch to
                // the leave target, so nothing after it in this block runs.
                InstructionSequence instructions = context.InstructionBlock.AddInstructionSequence(null, NodePosition.After);
                writer.AttachInstructionSequence(instructions);

                writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                // Emit source
                MethodMappingWriter mappingWriter = context.MethodMapping.CreateWriter();
                // The field is static exactly when the event is static; otherwise the accessor's
                // own mapping loads the declaring instance, cast to its type, before the field is
                // read.
                if (this.eventBrokerInstanceField.IsStatic)
                {
                    writer.EmitInstructionField(OpCodeNumber.Ldsfld, this.eventBrokerInstanceField.GetCanonicalGenericInstance());
                }
                else
                {
                    mappingWriter.EmitLoadInstance(true, writer);
                    writer.EmitInstructionField(OpCodeNumber.Ldfld, this.eventBrokerInstanceField.GetCanonicalGenericInstance());
                }

                // Emit SafeEventBroker.AddHandler(delegate)
                mappingWriter.EmitLoadArgument(0, writer);
                // AddOn selects AddHandler and RemoveOn RemoveHandler; argument 0 is the caller's
                // handler delegate as passed to the accessor.
                writer.EmitInstructionMethod(OpCodeNumber.Call,
                    context.MethodSemantic == MethodSemantics.AddOn ? this.assets.EventBrokerAddHandlerMethod : this.assets.EventBrokeRemoveHandlerMethod);

                // Jump to exit trampoline
                writer.EmitBranchingInstruction(OpCodeNumber.Br, context.LeaveBranchTarget);

                // The writer is detached so CreateSubscribeMethod can attach it to sequences of
                // the new method.
                writer.DetachInstructionSequence();

                // If Subscribe or Unsubscribe already exists on the interceptor, the helper
                // returns null and the rest of the pipeline is terminated instead of redirected.
                RedirectInfo transform = this.CreateSubscribeMethod(writer, context.MethodMapping, context.MethodSemantic);

                if (transform != null)
                    context.AddRedirection(transform.InstructionBlock, transform.LeaveBranchTarget, transform.MethodMapping, context.ReturnValueVariable);
                else
                    context.TerminatePipeline();
            }
        }

        /// <summary>
        /// Its Value is used as-is for the name of each by-ref temporary local in OnHandlerInvoked.
        /// </summary>
        static readonly CommonString argVariableName = new CommonString("arg{0}");

        /// <summary>
        /// Where a redirected pipeline continues: the block it fills, the sequence it branches to
        /// when leaving, and the mapping it uses.
        /// </summary>
        private class RedirectInfo
        {
            public InstructionBlock InstructionBlock;
            public InstructionSequence LeaveBranchTarget;
            public MethodMapping MethodMapping;
        }

        /// <summary>
        /// Order matters: the broker type must exist before its field and constructor;
        /// CreateInvokeHandlerMethod sets fields that OnHandlerInvoked reads; OnHandlerInvoked must
        /// exist before Intercept calls it; and the interceptor constructor must exist before
        /// CreateInterceptor uses it.
        /// </summary>
        private void EmitTypes(AspectInfrastructureTask task)
        {
            using (InstructionWriter instructionWriter = InstructionWriter.GetInstance())
            {
                // The nested Broker type is added to the event's declaring type with
                // SafeEventBroker as its base.
                this.brokerType = this.CreateTypeDef("Broker", this.assets.EventBrokerType);
                this.CreateEventBrokerInstanceField();
                this.CreateEventBrokerConstructor(instructionWriter);
                this.interceptorType = this.CreateTypeDef("Interceptor", this.assets.EventInterceptorType);
                this.CreateEventInterceptorConstructor(instructionWriter);
                this.CreateInvokeHandlerMethod(instructionWriter);
                this.CreateOnHandlerInvokedMethods(instructionWriter);
                this.CreateInterceptMethod(instructionWriter);
                this.CreateCreateInterceptorMethod(instructionWriter);
            }



            // Each event member other than Fire gets this instance as its body transformation; an
            // existing Fire member is not registered here.
            foreach (MethodSemanticDeclaration semantic in this.targetEvent.Members)
            {
                if (semantic.Semantic != MethodSemantics.Fire)
                {
                    task.TransformationInstances.Add(semantic.Method, this);
                }
            }

            // The generated invoke method is registered too and then set as the event's Fire
            // semantic, which is how Implement later receives it with MethodSemantics.Fire.
            task.TransformationInstances.Add(this.invokeHandlerMethod, this);
            AspectInfrastructureTask.SetEventFireSemantic(this.targetEvent, invokeHandlerMethod);

            // The broker field is filled once per type for a static event and once per instance
            // otherwise, by InitializationClient.
            task.TypeInitializationManager.RegisterClient(this.targetEvent.DeclaringType, new InitializationClient(this),
                this.targetEvent.IsStatic ? TypeInitializationClientScopes.Type : TypeInitializationClientScopes.Instance);

        }

        /// <summary>
        /// Broker.CreateInterceptor(Delegate handler) returns new Interceptor(this.Instance,
        /// handler). It is protected and virtual without NewSlot, so under CLI rules it reuses a
        /// base virtual slot with the same name and signature if SafeEventBroker declares one.
        /// </summary>
        private void CreateCreateInterceptorMethod(InstructionWriter instructionWriter)
        {
            MethodDefDeclaration createInterceptorMethod = new MethodDefDeclaration();
            createInterceptorMethod.Attributes = MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.Virtual;
            createInterceptorMethod.CallingConvention = CallingConvention.HasThis;
            createInterceptorMethod.Name = "CreateInterceptor";
            this.brokerType.Methods.Add(createInterceptorMethod);
            createInterceptorMethod.ReturnParameter =
                ParameterDeclaration.CreateReturnParameter(this.assets.EventInterceptorType);
            createInterceptorMethod.Parameters.Add(new ParameterDeclaration(0, "handler", this.assets.DelegateType));
            createInterceptorMethod.MethodBody = new MethodBodyDeclaration();
            createInterceptorMethod.MethodBody.RootInstructionBlock = createInterceptorMethod.MethodBody.CreateInstructionBlock();
            InstructionSequence beginEmit = createInterceptorMethod.MethodBody.RootInstructionBlock.AddInstructionSequence(null, NodePosition.After, null);
            instructionWriter.AttachInstructionSequence(beginEmit);
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
            instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.assets.EventBrokerGetInstanceMethod);
            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_1);
            instructionWriter.EmitInstructionMethod(OpCodeNumber.Newobj, this.interceptorConstructor.GetCanonicalGenericInstance());
            instructionWriter.EmitInstruction(OpCodeNumber.Ret);
            instructionWriter.DetachInstructionSequence();
        }

        /// <summary>
        /// Picks a field name not yet used on the declaring type by appending 1, 2, 3 and so on to
        /// the special broker name. Example: if the names ending in 1 and 2 both exist, the loop
        /// tries 3 and stops there.
        /// </summary>
        private void CreateEventBrokerInstanceField()
        {
            string name = DebuggerSpecialNames.GetDeclarationSpecialName(this.targetEvent.Name + "Broker", null,
                DebuggerSpecialDeclarationKind.Other);
            string uniqueName = name + "1";
            int uniqueNameIndex = 2;
            while (this.targetEvent.DeclaringType.Fields.GetByName(uniqueName) != null)
            {
                uniqueName = name + uniqueNameIndex.ToString(CultureInfo.InvariantCulture);
                uniqueNameIndex++;
            }

            // Private field typed with the broker's canonical generic instance, so in a generic
            // declaring type it refers to Broker over that type's own parameters.
            this.eventBrokerInstanceField = new FieldDefDeclaration
            {
                Name = uniqueName,
                Attributes = FieldAttributes.Private,
                FieldType = this.brokerType.GetCanonicalGenericInstance()
            };

            // A static event stores its single broker in a static field; an instance event gets
            // one broker per object.
            if (this.targetEvent.IsStatic)
                this.eventBrokerInstanceField.Attributes |= FieldAttributes.Static;

            this.targetEvent.DeclaringType.Fields.Add(this.eventBrokerInstanceField);
        }


        /// <summary>
        /// Broker constructor (object instance) that only forwards its argument to
        /// SafeEventBroker's constructor. Its access bits FamANDAssem (2) and Family (4) combine by
        /// OR to 6, the value of Public.
        /// </summary>
        private void CreateEventBrokerConstructor(InstructionWriter instructionWriter)
        {
            this.eventBrokerConstructor = new MethodDefDeclaration();
            this.eventBrokerConstructor.Attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family |
                                                     MethodAttributes.HideBySig |
                                                     MethodAttributes.RTSpecialName | MethodAttributes.SpecialName;
            this.eventBrokerConstructor.CallingConvention = CallingConvention.HasThis;
            this.eventBrokerConstructor.Name = ".ctor";
            this.brokerType.Methods.Add(this.eventBrokerConstructor);
            this.eventBrokerConstructor.ReturnParameter =
                ParameterDeclaration.CreateReturnParameter(this.module.Cache.GetIntrinsic(IntrinsicType.Void));
            this.eventBrokerConstructor.Parameters.Add(new ParameterDeclaration(0, "instance",
                this.module.Cache.GetIntrinsic(IntrinsicType.Object)));
            this.eventBrokerConstructor.MethodBody = new MethodBodyDeclaration();
            this.eventBrokerConstructor.MethodBody.RootInstructionBlock =
                this.eventBrokerConstructor.MethodBody.CreateInstructionBlock();

            InstructionSequence instructions = this.eventBrokerConstructor.MethodBody.RootInstructionBlock.AddInstructionSequence(null,
                NodePosition.After, null);
            instructionWriter.AttachInstructionSequence(instructions);

            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_1);
            instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.assets.EventBrokerConstructor);
            instructionWriter.EmitInstruction(OpCodeNumber.Ret);
            instructionWriter.DetachInstructionSequence();
        }

        /// <summary>
        /// Interceptor constructor (object instance, Delegate handler) that forwards both arguments
        /// to EventInterceptor's constructor, with the same access bits as the broker constructor.
        /// </summary>
        private void CreateEventInterceptorConstructor(InstructionWriter instructionWriter)
        {
            this.interceptorConstructor = new MethodDefDeclaration();
            this.interceptorConstructor.Attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family |
                                                     MethodAttributes.HideBySig |
                                                     MethodAttributes.RTSpecialName | MethodAttributes.SpecialName;
            this.interceptorConstructor.CallingConvention = CallingConvention.HasThis;
            this.interceptorConstructor.Name = ".ctor";
            this.interceptorType.Methods.Add(this.interceptorConstructor);
            this.interceptorConstructor.ReturnParameter =
                ParameterDeclaration.CreateReturnParameter(this.module.Cache.GetIntrinsic(IntrinsicType.Void));
            this.interceptorConstructor.Parameters.Add(new ParameterDeclaration(0, "instance",
                this.module.Cache.GetIntrinsic(IntrinsicType.Object)));
            this.interceptorConstructor.Parameters.Add(new ParameterDeclaration(1, "handler", this.assets.DelegateType));
            this.interceptorConstructor.MethodBody = new MethodBodyDeclaration();
            this.interceptorConstructor.MethodBody.RootInstructionBlock =
                this.interceptorConstructor.MethodBody.CreateInstructionBlock();


            InstructionSequence instructions = this.interceptorConstructor.MethodBody.RootInstructionBlock.AddInstructionSequence(null,
                NodePosition.After, null);
            instructionWriter.AttachInstructionSequence(instructions);
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_1);
            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_2);
            instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.assets.EventInterceptorConstructor);
            instructionWriter.EmitInstruction(OpCodeNumber.Ret);
            instructionWriter.DetachInstructionSequence();
        }


        /// <summary>
        /// Adds a sealed nested type with the given base to the event's declaring type and copies
        /// the declaring type's generic parameters so the nested type can use them. The name
        /// template gets a backtick arity suffix when the declaring type is generic, for example `2
        /// for two parameters, and GetUniqueName resolves it against existing nested types.
        /// </summary>
        private TypeDefDeclaration CreateTypeDef(string name, IType baseType)
        {
            string typeName = DebuggerSpecialNames.GetDeclarationSpecialName(name, this.targetEvent.Name,
                DebuggerSpecialDeclarationKind.Other) + "{0}";

            if (this.targetEvent.DeclaringType.GenericParameters.Count > 0)
                typeName += "`" + this.targetEvent.DeclaringType.GenericParameters.Count;

            string typeDefName = this.targetEvent.DeclaringType.Types.GetUniqueName(typeName);

            TypeDefDeclaration type = new TypeDefDeclaration
            {
                Name = typeDefName,
                Attributes = TypeAttributes.BeforeFieldInit | TypeAttributes.NestedPublic | TypeAttributes.Public | TypeAttributes.Sealed
            };

            this.targetEvent.DeclaringType.Types.Add(type);

            // Clone all type parameters.
            foreach (var descendantParameter in this.targetEvent.DeclaringType.GenericParameters)
            {
                // The clone belongs to the new type; its constraints are cloned separately below.
                GenericParameterDeclaration newParameter = descendantParameter.Clone(this.module);
                // Variance is cleared because the CLI allows variance only on interface and
                // delegate type parameters, and the nested types are classes.
                newParameter.Attributes &= ~GenericParameterAttributes.VarianceMask;
                type.GenericParameters.Add(newParameter);

                // The constraints refer to the source generic parameters and need to be cloned.
                newParameter.Constraints.AddRangeCloned(descendantParameter.Constraints, this.module.Cache.IdentityGenericMap);
            }

            type.BaseType = baseType;
            return type;
        }

        /// <summary>
        /// Builds invoke_&lt;event&gt; on the declaring type, static when the event is static and
        /// returning the delegate's return type. Its parameters are Delegate handler followed by
        /// the delegate's own parameters with their names and custom attributes. The body casts
        /// handler to the event type and calls Invoke; the argument pushes and the call with ret
        /// are in two separate child blocks.
        /// </summary>
        private void CreateInvokeHandlerMethod(InstructionWriter instructionWriter)
        {
            IMethodSignature invokeHandlerMethodSignature =  this.delegateInvokeMethod.MapGenericArguments(this.delegateInvokeMethod.DeclaringType.GetGenericContext());
            MethodDefDeclaration delegateInvokeMethodDef = this.delegateInvokeMethod.GetMethodDefinition();

            // Recorded here for OnHandlerInvoked and Intercept, which box or discard the result
            // according to it.
            this.delegateHasVoidReturnType = this.delegateInvokeMethod.ReturnType.IsIntrinsic(IntrinsicType.Void);

            this.invokeHandlerMethod = new MethodDefDeclaration
                {
                    Attributes = MethodAttributes.HideBySig | MethodAttributes.Private,
                    Name =
                        DebuggerSpecialNames.GetDeclarationSpecialName(null, "invoke_" + this.targetEvent.Name,
                                                                       DebuggerSpecialDeclarationKind.Other)
                };

            if (this.targetEvent.IsStatic)
            {
                this.invokeHandlerMethod.Attributes |= MethodAttributes.Static;
            }
            else
            {
                this.invokeHandlerMethod.CallingConvention = CallingConvention.HasThis;
            }

            this.targetEvent.DeclaringType.Methods.Add(this.invokeHandlerMethod);
            CompilerGeneratedAttributeHelper.AddCompilerGeneratedAttribute(this.invokeHandlerMethod);
            this.invokeHandlerMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter(invokeHandlerMethodSignature.ReturnType);

            ParameterDeclaration handlerParameter = new ParameterDeclaration(0, "handler", this.assets.DelegateType);
            this.invokeHandlerMethod.Parameters.Add(handlerParameter);

            this.invokeHandlerMethod.MethodBody = new MethodBodyDeclaration();
            this.invokeHandlerMethod.MethodBody.RootInstructionBlock = this.invokeHandlerMethod.MethodBody.CreateInstructionBlock();
            // First child block: entry nop, the cast handler and the pushed parameters; the call
            // follows in a second child block.
            InstructionBlock instructionBlock = this.invokeHandlerMethod.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);

            InstructionSequence beginBody = instructionBlock.AddInstructionSequence(null, NodePosition.After, null);
            instructionWriter.AttachInstructionSequence(beginBody);
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.StepInto);
            instructionWriter.EmitInstruction(OpCodeNumber.Nop);

            // Prepare written arguments of OnInvokeHandler.
            ArgumentsWriter argsWriter = ArgumentsWriter.GetArgumentsWriter(invokeHandlerMethodSignature);
            argsWriter.SetLoadArgumentsAction(
                writer => writer.EmitInstruction(this.targetEvent.IsStatic ? OpCodeNumber.Ldarg_1 : OpCodeNumber.Ldarg_2),
                this.module.Cache.GetType(typeof(Arguments)));

            // the handlerParameter must be cast from System.Deleage to the closure's actual type.
            instructionWriter.EmitInstruction(this.targetEvent.IsStatic ? OpCodeNumber.Ldarg_0 : OpCodeNumber.Ldarg_1);
            // The handler is ldarg_0 on a static method and ldarg_1 on an instance method because
            // of this; the cast turns the untyped Delegate into the event type whose Invoke is
            // called.
            instructionWriter.EmitInstructionType(OpCodeNumber.Castclass, this.targetEvent.EventType);

            // Delegate parameter i becomes invoke parameter i + 1, after the handler, keeps its
            // name and cloned custom attributes, and is pushed in order for the Invoke call.
            for (int i = 0; i < this.delegateInvokeMethod.ParameterCount; i++)
            {
                ITypeSignature parameterType = invokeHandlerMethodSignature.GetParameterType(i);
                ParameterDeclaration parameter = new ParameterDeclaration(i + 1, delegateInvokeMethodDef.Parameters[i].Name, parameterType);
                this.invokeHandlerMethod.Parameters.Add(parameter);
                delegateInvokeMethodDef.Parameters[i].CustomAttributes.AddRangeClonedTo(parameter.CustomAttributes, this.module);
                instructionWriter.EmitInstructionParameter(OpCodeNumber.Ldarg, parameter);
            }

            instructionWriter.DetachInstructionSequence();

            InstructionBlock endBody = this.invokeHandlerMethod.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);
            InstructionSequence instructions = endBody.AddInstructionSequence(null, NodePosition.After, null);
            instructionWriter.AttachInstructionSequence(instructions);
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

            // Calls the delegate's Invoke, the generic instance built in the constructor when the
            // event type is generic.
            instructionWriter.EmitInstructionMethod(OpCodeNumber.Callvirt, this.delegateInvokeMethod);

            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.StepOut);
            instructionWriter.EmitInstruction(OpCodeNumber.Ret);
            instructionWriter.DetachInstructionSequence();
        }

        /// <summary>
        /// Creates Interceptor.Subscribe for AddOn or Unsubscribe otherwise, parameterless and
        /// void. Its body has three child blocks: a stub with a StepInto nop, an empty block that
        /// the redirected pipeline fills, and an end block holding ret that the pipeline leaves to.
        /// Returns null if the method already exists.
        /// </summary>
        private RedirectInfo CreateSubscribeMethod(InstructionWriter instructionWriter, MethodMapping methodMapping, MethodSemantics semantic)
        {
            string methodName = semantic == MethodSemantics.AddOn ? "Subscribe" : "Unsubscribe";

            if (this.interceptorType.Methods.GetOneByName(methodName) != null)
            {
                return null; // The method has already been implemented.
            }

            // Virtual without NewSlot, so it reuses a base virtual slot of the same name and
            // signature if EventInterceptor declares one; the access bits combine to Public as in
            // the constructors.
            MethodDefDeclaration subscribeMethod = new MethodDefDeclaration
                {
                    Attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.Virtual,
                    Name = methodName,
                    CallingConvention = CallingConvention.HasThis
                };

            this.interceptorType.Methods.Add(subscribeMethod);
            subscribeMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter(this.module.Cache.GetIntrinsic(IntrinsicType.Void));

            subscribeMethod.MethodBody = new MethodBodyDeclaration();
            subscribeMethod.MethodBody.RootInstructionBlock = subscribeMethod.MethodBody.CreateInstructionBlock();
            // The middle block, added between stub and end, is left empty here and returned as the
            // redirection target.
            InstructionBlock stubBlock = subscribeMethod.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);
            InstructionBlock returnBlock = subscribeMethod.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);
            InstructionBlock endBlock = subscribeMethod.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);

            InstructionSequence beginBody = stubBlock.AddInstructionSequence(null, NodePosition.After, null);
            InstructionSequence endBody = endBlock.AddInstructionSequence(null, NodePosition.After, null);

            instructionWriter.AttachInstructionSequence(beginBody);
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.StepInto);
            instructionWriter.EmitInstruction(OpCodeNumber.Nop);

            instructionWriter.DetachInstructionSequence();

            instructionWriter.AttachInstructionSequence(endBody);
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
            instructionWriter.EmitInstruction(OpCodeNumber.Ret);
            instructionWriter.DetachInstructionSequence();

            // The mapping wraps the accessor's mapping, so the redirected code keeps the
            // accessor's signature while the instance and handler loads are rewritten for the
            // interceptor.
            return new RedirectInfo()
            {
                InstructionBlock = returnBlock,
                LeaveBranchTarget = endBody,
                MethodMapping = new EventBrokerMethodMapping(methodMapping, this, semantic)
            };
        }

        /// <summary>
        /// Builds Interceptor.Intercept with the delegate's parameters and return type; it is the
        /// method behind every delegate the rewritten accessors subscribe. Its body packs its
        /// arguments into an Arguments object, calls OnHandlerInvoked with the Handler getter's
        /// value, copies by-ref values back into its parameters, and converts the object result to
        /// the return type, or pops it for a void delegate.
        /// </summary>
        private void CreateInterceptMethod(InstructionWriter instructionWriter)
        {
            this.interceptMethod = new MethodDefDeclaration();
            this.interceptMethod.Attributes = MethodAttributes.HideBySig | MethodAttributes.Private;
            this.interceptMethod.Name = "Intercept";
            this.interceptMethod.CallingConvention = CallingConvention.HasThis;
            this.interceptorType.Methods.Add(this.interceptMethod);
            this.interceptMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter(this.delegateInvokeMethod.ReturnType.MapGenericArguments(this.delegateInvokeMethod.DeclaringType.GetGenericContext()));
            this.interceptMethod.Parameters.EnsureCapacity(this.delegateInvokeMethod.ParameterCount);
            MethodDefDeclaration delegateInvokeMethodDef = this.delegateInvokeMethod.GetMethodDefinition();

            for (int i = 0; i < this.delegateInvokeMethod.ParameterCount; i++)
            {
                ParameterDeclaration parameter = new ParameterDeclaration(i, delegateInvokeMethodDef.Parameters[i].Name,
                    this.delegateInvokeMethod.GetParameterType(i).MapGenericArguments(this.delegateInvokeMethod.DeclaringType.GetGenericContext()));
                this.interceptMethod.Parameters.Add(parameter);
                delegateInvokeMethodDef.Parameters[i].CustomAttributes.AddRangeClonedTo(parameter.CustomAttributes, this.module);
            }

            this.interceptMethod.MethodBody.RootInstructionBlock = this.interceptMethod.MethodBody.CreateInstructionBlock();

            InstructionSequence instructions =
                this.interceptMethod.MethodBody.RootInstructionBlock.AddInstructionSequence(null, NodePosition.After, null);
            instructionWriter.AttachInstructionSequence(instructions);
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
            instructionWriter.EmitInstruction(OpCodeNumber.Nop);
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.StepInto);

            // The arguments writer and the canonical mapping both describe Intercept itself, so
            // the Arguments object mirrors Intercept's parameters in order.
            ArgumentsWriter argumentsWriter = ArgumentsWriter.GetArgumentsWriter(this.interceptMethod);
            MethodMappingWriter parameterWriter = CanonicalMethodMapping.Create(this.aspectInfrastructureTask, this.interceptMethod).CreateWriter();
            argumentsWriter.EmitCreateArguments(parameterWriter, instructionWriter);

            // The first ldarg_0 is the receiver of OnHandlerInvoked; the second feeds get_Handler,
            // whose result becomes the handler argument.
            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
            instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.assets.EventInterceptorGetHandlerMethod);
            argumentsWriter.EmitLoadArguments(instructionWriter);
            instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.onHandlerInvokedMethod.GetCanonicalGenericInstance());

            // Emitted after the call, while the object result is still on the stack, so by-ref
            // values changed by the handler reach Intercept's caller.
            argumentsWriter.EmitRestoreOutputArguments(parameterWriter, instructionWriter);

            // For a void delegate OnHandlerInvoked returns null, which is discarded; otherwise the
            // object is converted back to the declared return type.
            if (this.delegateHasVoidReturnType)
            {
                instructionWriter.EmitInstruction(OpCodeNumber.Pop);
            }
            else
            {
                instructionWriter.EmitConvertFromObject(this.interceptMethod.ReturnParameter.ParameterType);
            }

            instructionWriter.EmitInstruction(OpCodeNumber.Ret);
            instructionWriter.DetachInstructionSequence();

            // Called only after the body is complete and the writer detached.
            this.aspectInfrastructureTask.Project.GetService<IDebuggerExtensibilityService>(true).WrapTrampolineWithFinally(this.interceptMethod);
        }

        /// <summary>
        /// The same option is returned for every target element and semantic.
        /// </summary>
        public MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement, MethodSemantics semantic)
        {
            return MethodBodyTransformationOptions.UseBindingType;
        }

        /// <summary>
        /// Provides the Event Broker role and adds an Order dependency positioned After, whose
        /// condition object is a TrueDependencyCondition.
        /// </summary>
        private static readonly AspectDependency[] staticDependencies = new AspectDependency[]
                {
                    new ProvideAspectRoleDependency("Event Broker"),
                    new AspectDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, new TrueDependencyCondition())
                };

        bool IAspectDependencyObject.HasEffect(string effect)
        {
            return false;
        }

        IList<AspectDependency> IAspectDependencyObject.Dependencies
        {
            get { return staticDependencies; }
        }

        string IAspectDependencyObject.GetDisplayName()
        {
            return "Event Broker";
        }

        bool IAspectDependencyObject.IsCommutative
        {
            get { return false; }
        }

        /// <summary>
        /// Only add, remove and fire methods are handled; Implement throws for any other semantic.
        /// </summary>
        public MethodSemantics SupportedSemantics
        {
            get
            {
                return MethodSemantics.AddOn | MethodSemantics.RemoveOn | MethodSemantics.Fire;
            }
        }

        /// <summary>
        /// Fills the broker field from the type or instance initializer chosen in EmitTypes,
        /// declaring the AspectInfrastructure role. A static event gets new Broker(null) in the
        /// static field. An instance event gets this.field = new Broker(this): this is pushed
        /// twice, once as the field owner and once as the constructor argument.
        /// </summary>
        private class InitializationClient : ITypeInitializationClient
        {
            private readonly AspectDependencyCollection dependencies = new AspectDependencyCollection();
            private readonly EventBrokerTransformationInstance parent;

            public InitializationClient(EventBrokerTransformationInstance parent)
            {
                this.parent = parent;

                this.dependencies.Add(new ProvideAspectRoleDependency("AspectInfrastructure"));
            }

            /// <summary>
            /// Appends its own sequence to the block it is given and detaches the writer
            /// afterwards.
            /// </summary>
            public void Emit(InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope)
            {
                InstructionSequence sequence = block.AddInstructionSequence(null, NodePosition.After, null);
                writer.AttachInstructionSequence(sequence);
                writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                if (this.parent.targetEvent.IsStatic)
                {
                    writer.EmitInstruction(OpCodeNumber.Ldnull);
                    writer.EmitInstructionMethod(OpCodeNumber.Newobj, this.parent.eventBrokerConstructor.GetCanonicalGenericInstance());
                    writer.EmitInstructionField(OpCodeNumber.Stsfld, this.parent.eventBrokerInstanceField.GetCanonicalGenericInstance());
                }
                else
                {
                    writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                    writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                    writer.EmitInstructionMethod(OpCodeNumber.Newobj, this.parent.eventBrokerConstructor.GetCanonicalGenericInstance());
                    writer.EmitInstructionField(OpCodeNumber.Stfld, this.parent.eventBrokerInstanceField.GetCanonicalGenericInstance());
                }

                writer.DetachInstructionSequence();
            }

            public bool IsBeforeFieldInitSupported
            {
                get { return true; }
            }

            bool IAspectDependencyObject.HasEffect(string effect)
            {
                return false;
            }

            IList<AspectDependency> IAspectDependencyObject.Dependencies
            {
                get { return this.dependencies; }
            }

            public string GetDisplayName()
            {
                return this.parent.targetEvent.Name + " EventBroker";
            }

            public bool IsCommutative
            {
                get { return true; }
            }
        }

        /// <summary>
        /// Runtime types and members looked up by name in the module: SafeEventBroker and
        /// EventInterceptor with the constructors, getters and handler methods the generated code
        /// calls, plus System.Delegate and Arguments.
        /// </summary>
        private class Assets
        {
            public readonly INamedType EventBrokerType;
            public readonly IMethod EventBrokerConstructor;
            public readonly IMethod EventBrokerGetInstanceMethod;

            public readonly INamedType EventInterceptorType;
            public readonly IMethod EventInterceptorConstructor;
            public readonly IMethod EventInterceptorGetInstanceMethod;
            public readonly IMethod EventInterceptorGetHandlerMethod;

            public readonly ITypeSignature DelegateType;
            public readonly ITypeSignature ArgumentsType;

            public readonly IMethod EventBrokerAddHandlerMethod;
            public readonly IMethod EventBrokeRemoveHandlerMethod;

            public Assets(ModuleDeclaration module)
            {
                // Casts to INamedType so the type can serve as a base type and as the owner in the
                // FindMethod lookups below.
                this.EventBrokerType = (INamedType)module.FindType(typeof(PostSharp.Aspects.Internals.SafeEventBroker));
                this.EventBrokerConstructor = module.FindMethod(EventBrokerType, ".ctor");
                this.DelegateType = module.FindType(typeof (Delegate));
                this.ArgumentsType = module.FindType(typeof (Arguments));
                this.EventBrokerGetInstanceMethod = module.FindMethod(this.EventBrokerType, "get_Instance");
                this.EventBrokerAddHandlerMethod = module.FindMethod(EventBrokerType, "AddHandler");
                this.EventBrokeRemoveHandlerMethod = module.FindMethod(EventBrokerType, "RemoveHandler");

                this.EventInterceptorType = (INamedType)module.FindType(typeof(PostSharp.Aspects.Internals.EventInterceptor));
                this.EventInterceptorConstructor = module.FindMethod(this.EventInterceptorType, ".ctor");
                this.EventInterceptorGetInstanceMethod = module.FindMethod(this.EventInterceptorType, "get_Instance");
                this.EventInterceptorGetHandlerMethod = module.FindMethod(this.EventInterceptorType, "get_Handler");


            }
        }
    }
}
