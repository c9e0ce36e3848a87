/*
 * Serves Visual Studio's suggested-actions requests for one text view and buffer by forwarding
 * them to a SuggestedActionSourceImpl that a Lazy builds on first use. Each forwarding member
 * first checks that the package reports full initialization and, for queries, that the
 * ShowSmartTags editor option is on. If either check fails, the member traces a message and
 * returns a neutral answer such as false, an empty sequence or a default Guid. Exceptions from the
 * public members go to an OnException call, whose FlowBehavior decides between returning a default
 * value and throwing. Change notifications from the inner source reach SuggestedActionsChanged
 * subscribers through a broker, per-handler interceptors and a lock-free delegate field, while
 * aggregation and threading members pass through to the two aspect fields set in the constructor.
 */
#pragma warning disable

namespace PostSharp.VisualStudio.SinceVS140.View.SuggestedActions {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
#region PostSharp.Settings.Business
    using PostSharp.Settings;
#endregion
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using AsyncTaskMethodBuilder_1_System_Boolean = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>;
    using IAsyncStateMachine = System.Runtime.CompilerServices.IAsyncStateMachine;

    [global::PostSharp.Extensibility.HasInheritedAttributeAttribute(new long[] { })]
    [global::PostSharp.Patterns.Threading.ImmutableAttribute(AttributeId = 4972170235854343503L, AttributePriority = 268435456)]
    [global::PostSharp.Aspects.Internals.HasOnInstanceConstructedAttribute]
    internal partial class SuggestedActionSource : global::Microsoft.VisualStudio.Language.Intellisense.ISuggestedActionsSource, global::System.IDisposable, global::Microsoft.VisualStudio.Utilities.ITelemetryIdProvider<global::System.Guid>, global::PostSharp.Patterns.Model.IAttachable, global::PostSharp.Patterns.Threading.IImmutable {
        // Passed unchanged to SuggestedActionSourceImpl when CreateSource runs. It is marked as a
        // reference, so the aggregation model does not treat the buffer as a child of this object.
        [global::PostSharp.Patterns.Model.ReferenceAttribute]
        private readonly global::Microsoft.VisualStudio.Text.ITextBuffer buffer;

        // Read only by CreateSource, which hands it to the inner source.
        [global::PostSharp.Patterns.Model.ReferenceAttribute]
        private readonly global::System.ComponentModel.Composition.ICompositionService compositionService;

        // Read only after CanExecute is true, thanks to the short-circuit in each check, so the
        // options service is not resolved before the package is ready. ShowSmartTags is read again
        // on every call rather than cached here.
        [global::PostSharp.Patterns.Model.ReferenceAttribute]
        private readonly global::System.Lazy<global::PostSharp.VisualStudio.Services.Configuration.IOptionsService> options;

        // Holds the inner source that CreateSource builds the first time Value is read. Dispose
        // also reads Value, so disposing after initialization but before any query builds the
        // inner source just to dispose it.
        [global::PostSharp.Patterns.Model.ReferenceAttribute]
        private readonly global::System.Lazy<global::Microsoft.VisualStudio.Language.Intellisense.ISuggestedActionsSource> sourceImpl;

        // Passed to SuggestedActionSourceImpl by CreateSource and not read anywhere else in this
        // class.
        [global::PostSharp.Patterns.Model.ReferenceAttribute]
        private readonly global::Microsoft.VisualStudio.Text.Editor.ITextView view;

        // Combined delegate of interceptor Intercept methods, not of the subscribers' own
        // handlers. It changes only through the compare-and-swap loops in
        // AddSuggestedActionsChangedHandler and RemoveSuggestedActionsChangedHandler, and null
        // means no subscribers.
        private global::System.EventHandler<global::System.EventArgs> suggestedActionsChangedHandlers;

        // Filled in the constructor when still null. Event add and remove, OnParentChanged,
        // OnChildAttached and the thread-awareness members reach it under different base-type
        // casts. It is excluded from serialization.
        [global::System.NonSerializedAttribute()]
        private global::PostSharp.Patterns.Threading.ImmutableAttribute immutableAspect;

        // Filled in the constructor when still null. It backs every IAttachable and IAggregatable
        // member here, plus the detach, ancestor-change and visit hooks.
        [global::System.NonSerializedAttribute()]
        private global::PostSharp.Patterns.Model.AggregatableAttribute aggregatableAspect;

        // Wraps one subscriber's handler. Its Intercept method is the delegate actually stored in
        // suggestedActionsChangedHandlers, so each raise passes through Intercept,
        // OnHandlerInvoked and InvokeInterceptedHandler before the subscriber's own delegate runs.
        private sealed class SuggestedActionEventInterceptor : global::PostSharp.Aspects.Internals.EventInterceptor {
            public SuggestedActionEventInterceptor(object instance, global::System.Delegate handler)
                : base(instance, handler) {
            }
            /// <summary>
            /// Unpacks sender and event args from the Arguments built by Intercept and calls back
            /// into the owning source with the wrapped handler. The returned object is always null.
            /// </summary>
            private object OnHandlerInvoked(global::System.Delegate handler, global::PostSharp.Aspects.Arguments arguments) {
                ((global::PostSharp.VisualStudio.SinceVS140.View.SuggestedActions.SuggestedActionSource)(this.Instance)).InvokeInterceptedHandler(handler, ((global::PostSharp.Aspects.Internals.Arguments<object, global::System.EventArgs>)(arguments)).Arg0, ((global::PostSharp.Aspects.Internals.Arguments<object, global::System.EventArgs>)(arguments)).Arg1);
                return default(object);
            }
            [global::PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100663504)]
            private void Intercept(object sender, global::System.EventArgs e) {
                try {
                    // Packs the two event parameters into a typed Arguments object, so
                    // OnHandlerInvoked can read them back as Arg0 and Arg1.
                    global::PostSharp.Aspects.Internals.Arguments<object, global::System.EventArgs> __arguments = new PostSharp.Aspects.Internals.Arguments<object, global::System.EventArgs>();
                    __arguments.Arg0 = sender;
                    __arguments.Arg1 = e;
                    this.OnHandlerInvoked(this.Handler, __arguments);
                }
                finally {
                }
            }
            /// <summary>
            /// Adds this interceptor's Intercept to the owner's delegate field. Unsubscribe builds
            /// a new delegate over the same Intercept. Delegates compare equal by target and
            /// method, so that removal matches the one added here and leaves other interceptors in
            /// place.
            /// </summary>
            public override void Subscribe() {
                ((global::PostSharp.VisualStudio.SinceVS140.View.SuggestedActions.SuggestedActionSource)((object)this.Instance)).AddSuggestedActionsChangedHandler(new global::System.EventHandler<global::System.EventArgs>(this.Intercept));
            }
            public override void Unsubscribe() {
                ((global::PostSharp.VisualStudio.SinceVS140.View.SuggestedActions.SuggestedActionSource)((object)this.Instance)).RemoveSuggestedActionsChangedHandler(new global::System.EventHandler<global::System.EventArgs>(this.Intercept));
            }
        }

        // Per-instance subscription keeper. For each handler it receives, CreateInterceptor
        // supplies a SuggestedActionEventInterceptor bound to the same source instance.
        private sealed class SuggestedActionEventBroker : global::PostSharp.Aspects.Internals.SafeEventBroker {
            public SuggestedActionEventBroker(object instance) : base(instance) {
            }
            protected override global::PostSharp.Aspects.Internals.EventInterceptor CreateInterceptor(global::System.Delegate handler) {
                return new global::PostSharp.VisualStudio.SinceVS140.View.SuggestedActions.SuggestedActionSource.SuggestedActionEventInterceptor(this.Instance, handler);
            }
        }

        /// <summary>
        /// Singleton type of event binding.
        /// </summary>
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private sealed class SuggestedActionEventBinding : global::PostSharp.Aspects.Internals.EventBinding {
            private SuggestedActionEventBinding() {
            }
            /// <summary>
            /// One shared binding for all instances. It holds no per-object state and reaches each
            /// object's broker through the instance argument.
            /// </summary>
            public static global::PostSharp.VisualStudio.SinceVS140.View.SuggestedActions.SuggestedActionSource.SuggestedActionEventBinding singleton = new PostSharp.VisualStudio.SinceVS140.View.SuggestedActions.SuggestedActionSource.SuggestedActionEventBinding();
            /// <summary>
            /// Called back with the interception args that the event accessors build, and forwards
            /// the handler to the target instance's eventBroker.
            /// </summary>
            public override void AddHandler(ref object instance, global::System.Delegate handler, object aspectArgs) {
                ((global::PostSharp.VisualStudio.SinceVS140.View.SuggestedActions.SuggestedActionSource)((object)instance)).eventBroker.AddHandler(handler);
            }
            public override void RemoveHandler(ref object instance, global::System.Delegate handler, object aspectArgs) {
                ((global::PostSharp.VisualStudio.SinceVS140.View.SuggestedActions.SuggestedActionSource)((object)instance)).eventBroker.RemoveHandler(handler);
            }
            /// <summary>
            /// Invokes the given handler directly with the sender and args unpacked from arguments,
            /// ending in the same InvokeSuggestedActionsChangedHandler that the interceptor path
            /// uses.
            /// </summary>
            public override object InvokeHandler(ref object instance, global::System.Delegate handler, global::PostSharp.Aspects.Arguments arguments, object aspectArgs) {
                ((global::PostSharp.VisualStudio.SinceVS140.View.SuggestedActions.SuggestedActionSource)instance).InvokeSuggestedActionsChangedHandler((global::System.EventHandler<global::System.EventArgs>)handler, ((global::PostSharp.Aspects.Internals.Arguments<object, global::System.EventArgs>)(arguments)).Arg0, ((global::PostSharp.Aspects.Internals.Arguments<object, global::System.EventArgs>)(arguments)).Arg1);
                return default(object);
            }
        }

        // Target of the binding's AddHandler and RemoveHandler calls for this instance.
        private SuggestedActionSource.SuggestedActionEventBroker eventBroker;

        // Gate checked by every forwarding member. While it is false, no call reads sourceImpl or
        // options, so neither the inner source nor the options service is created. It does not
        // depend on the instance, so every source sees the same answer at a given moment.
        private static bool CanExecute {
            get {
                return VsPackageInitializationHandler.FullyInitialized;
            }
        }

        // Subscribers are not stored directly. Add and remove pass the handler to the immutable
        // aspect's synchronized event methods together with the singleton binding. That path leads
        // to eventBroker, then an interceptor, and finally AddSuggestedActionsChangedHandler or
        // RemoveSuggestedActionsChangedHandler.
        public event global::System.EventHandler<global::System.EventArgs> SuggestedActionsChanged {
            [global::PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100663502)]
            add {
                try {
                    global::PostSharp.Aspects.Internals.EventBinding __eventBinding;
                    global::System.Delegate __handler = value;
                    global::PostSharp.VisualStudio.SinceVS140.View.SuggestedActions.SuggestedActionSource __instance = this;
                    global::PostSharp.Aspects.Arguments __args = global::PostSharp.Aspects.Arguments.Empty;
                    // The interception args carry this instance, empty arguments and the handler;
                    // TypedBinding tells the aspect which binding to call back.
                    global::PostSharp.Aspects.Internals.EventInterceptionArgsImpl __interceptionArgs = new PostSharp.Aspects.Internals.EventInterceptionArgsImpl(__instance, __args, __handler);
                    __eventBinding = null;
                    __interceptionArgs.TypedBinding = SuggestedActionSource.SuggestedActionEventBinding.singleton;
                    ((global::PostSharp.Patterns.Threading.ThreadAwareAttribute)(this.immutableAspect)).OnSynchronizedEventAdd(__interceptionArgs);
                }
                finally {
                }
            }
            [global::PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100663503)]
            remove {
                try {
                    global::PostSharp.Aspects.Internals.EventBinding __eventBinding;
                    global::System.Delegate __handler = value;
                    global::PostSharp.VisualStudio.SinceVS140.View.SuggestedActions.SuggestedActionSource __instance = this;
                    global::PostSharp.Aspects.Arguments __args = global::PostSharp.Aspects.Arguments.Empty;
                    global::PostSharp.Aspects.Internals.EventInterceptionArgsImpl __interceptionArgs = new PostSharp.Aspects.Internals.EventInterceptionArgsImpl(__instance, __args, __handler);
                    __eventBinding = null;
                    __interceptionArgs.TypedBinding = SuggestedActionSource.SuggestedActionEventBinding.singleton;
                    ((global::PostSharp.Patterns.Threading.ThreadAwareAttribute)(this.immutableAspect)).OnSynchronizedEventRemove(__interceptionArgs);
                }
                finally {
                }
            }
        }

        // Sends child-attachment notices to the aggregatable aspect, whereas the protected
        // OnChildAttached below sends them to the immutable aspect. The two entry points are
        // independent, so changing one does not affect the other.
        [global::PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100663481)]
        private void OnAspectChildAttached(object child, global::PostSharp.Patterns.Model.ChildInfo childInfo) {
            this.aggregatableAspect.OnChildAttached(child, childInfo);
        }

        // Parent-change notices on this path go to the aggregatable aspect; the protected
        // OnParentChanged goes to the immutable aspect instead.
        [global::PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100663484)]
        private void OnAspectParentChanged() {
            this.aggregatableAspect.OnParentChanged();
        }

        // Disposes the inner source only once CanExecute is true, and does not check
        // ShowSmartTags. When CanExecute is false the call only traces, and nothing here repeats
        // the disposal later.
        public void Dispose() {
            try {
                if (CanExecute) {
                    ((global::System.IDisposable)sourceImpl.Value).Dispose();
                } else {
                    PostSharp.Settings.TraceUtility.TraceInformation("Cannot execute SuggestedActionSource.Dispose because PostSharpPackage is not fully initialized yet.");
                }
            } catch(System.Exception __exception) {
                PostSharp.Aspects.MethodExecutionArgs __aspectInfo = new PostSharp.Aspects.MethodExecutionArgs(default(object), default(global::PostSharp.Aspects.Arguments));
                global::System.Reflection.MethodBase __method = global::PostSharp.ImplementationDetails.AspectBindings.SuggestedActionSourceAspects._8;
                __aspectInfo.Method = __method;
                __aspectInfo.Exception = __exception;
                global::PostSharp.ImplementationDetails.AspectBindings.SuggestedActionSourceAspects.a113.OnException(__aspectInfo);
                switch (__aspectInfo.FlowBehavior) {
                case global::PostSharp.Aspects.FlowBehavior.Continue:
                case global::PostSharp.Aspects.FlowBehavior.Return:
                    __aspectInfo.Exception = null;
                    return;
                case global::PostSharp.Aspects.FlowBehavior.ThrowException:
                    throw __aspectInfo.Exception;
                default:
                    throw;
                }
            }
        }

        // Forwards to the inner source only when the package is ready and ShowSmartTags is on;
        // otherwise telemetryId is the default Guid and the result is false. When the package is
        // ready but the option is off, both trace lines below are written.
        public bool TryGetTelemetryId(out global::System.Guid telemetryId) {
            bool retval = default(bool);
            try {
                if (CanExecute && options.Value.EditorOptions.ShowSmartTags) {
                    retval = ((global::Microsoft.VisualStudio.Utilities.ITelemetryIdProvider<global::System.Guid>)sourceImpl.Value).TryGetTelemetryId(out telemetryId);
                } else {
                    if (CanExecute) {
                        PostSharp.Settings.TraceUtility.TraceInformation("TryGetTelemetryId: ShowSmartTags is false");
                    }
                    PostSharp.Settings.TraceUtility.TraceInformation("Cannot execute SuggestedActionSource.TryGetTelemetryId because PostSharpPackage is not fully initialized yet.");
                    telemetryId = default(global::System.Guid);
                    retval = false;
                }
            } catch(System.Exception __exception) {
                PostSharp.Aspects.MethodExecutionArgs __aspectInfo = new PostSharp.Aspects.MethodExecutionArgs(default(object), default(global::PostSharp.Aspects.Arguments));
                global::System.Reflection.MethodBase __method = global::PostSharp.ImplementationDetails.AspectBindings.SuggestedActionSourceAspects._9;
                __aspectInfo.Method = __method;
                __aspectInfo.Exception = __exception;
                global::PostSharp.ImplementationDetails.AspectBindings.SuggestedActionSourceAspects.a114.OnException(__aspectInfo);
                switch (__aspectInfo.FlowBehavior) {
                case global::PostSharp.Aspects.FlowBehavior.Continue:
                case global::PostSharp.Aspects.FlowBehavior.Return:
                    __aspectInfo.Exception = null;
                    telemetryId = default(global::System.Guid);
                    break;
                case global::PostSharp.Aspects.FlowBehavior.ThrowException:
                    throw __aspectInfo.Exception;
                default:
                    throw;
                }
            }
            return retval;
        }

        // Returns the inner source's sequence unchanged, an empty sequence when gated off, or null
        // when the Continue or Return branch swallows an exception, since retval then keeps its
        // default. If the inner sequence is evaluated lazily, exceptions raised while it is
        // enumerated occur after this method returns and bypass the catch here.
        public global::System.Collections.Generic.IEnumerable<global::Microsoft.VisualStudio.Language.Intellisense.SuggestedActionSet> GetSuggestedActions(global::Microsoft.VisualStudio.Language.Intellisense.ISuggestedActionCategorySet requestedActionCategories, global::Microsoft.VisualStudio.Text.SnapshotSpan range, global::System.Threading.CancellationToken cancellationToken) {
            global::System.Collections.Generic.IEnumerable<global::Microsoft.VisualStudio.Language.Intellisense.SuggestedActionSet> retval = default(global::System.Collections.Generic.IEnumerable<global::Microsoft.VisualStudio.Language.Intellisense.SuggestedActionSet>);
            try {
                if (CanExecute && options.Value.EditorOptions.ShowSmartTags) {
                    retval = sourceImpl.Value.GetSuggestedActions(requestedActionCategories, range, cancellationToken);
                } else {
                    if (CanExecute) {
                        PostSharp.Settings.TraceUtility.TraceInformation("GetSuggestedActions: ShowSmartTags is false");
                    }
                    PostSharp.Settings.TraceUtility.TraceInformation("Cannot execute SuggestedActionSource.GetSuggestedActions because PostSharpPackage is not fully initialized yet.");
                    retval = Enumerable.Empty<global::Microsoft.VisualStudio.Language.Intellisense.SuggestedActionSet>();
                }
            } catch(System.Exception __exception) {
                PostSharp.Aspects.MethodExecutionArgs __aspectInfo = new PostSharp.Aspects.MethodExecutionArgs(default(object), default(global::PostSharp.Aspects.Arguments));
                global::System.Reflection.MethodBase __method = global::PostSharp.ImplementationDetails.AspectBindings.SuggestedActionSourceAspects._a;
                __aspectInfo.Method = __method;
                __aspectInfo.Exception = __exception;
                global::PostSharp.ImplementationDetails.AspectBindings.SuggestedActionSourceAspects.a115.OnException(__aspectInfo);
                switch (__aspectInfo.FlowBehavior) {
                case global::PostSharp.Aspects.FlowBehavior.Continue:
                case global::PostSharp.Aspects.FlowBehavior.Return:
                    __aspectInfo.Exception = null;
                    break;
                case global::PostSharp.Aspects.FlowBehavior.ThrowException:
                    throw __aspectInfo.Exception;
                default:
                    throw;
                }
            }
            return retval;
        }

        // Value factory for sourceImpl, so it runs on the first Value read made after CanExecute
        // passes. It subscribes OnSuggestedActionsChanged before returning the new source, so
        // changes the inner source raises from then on reach this object's subscribers.
        private global::Microsoft.VisualStudio.Language.Intellisense.ISuggestedActionsSource CreateSource() {
            PostSharp.Settings.TraceUtility.TraceInformation("SuggestedActionSource.CreateSource");
            var source = new SuggestedActionSourceImpl(this.buffer, this.view, this.compositionService);
            ((global::Microsoft.VisualStudio.Language.Intellisense.ISuggestedActionsSource)source).SuggestedActionsChanged += this.OnSuggestedActionsChanged;
            return source;
        }

        // Reads the delegate field once, so a concurrent unsubscribe that sets it to null cannot
        // cause a null reference here, though a handler removed after the read still gets this
        // raise. The inner source's sender is passed on as is, not replaced with this object.
        private void OnSuggestedActionsChanged(object sender, EventArgs eventArgs) {
            this.suggestedActionsChangedHandlers?.Invoke(sender, eventArgs);
        }

        // Reached from each interceptor's OnHandlerInvoked; it hands off to the same invoke method
        // that the binding's InvokeHandler uses.
        private void InvokeInterceptedHandler(global::System.Delegate handler, object sender, global::System.EventArgs e) {
            this.InvokeSuggestedActionsChangedHandler(handler, sender, e);
        }

        // Start calls MoveNext before returning, so the state machine runs synchronously until the
        // core task is found incomplete. State is -3 only when HasSuggestedActionsCoreAsync
        // returned a null task. In that case this method returns null instead of a Task; otherwise
        // it returns the builder's task.
        [global::PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100663505)]
        public global::System.Threading.Tasks.Task<bool> HasSuggestedActionsAsync(global::Microsoft.VisualStudio.Language.Intellisense.ISuggestedActionCategorySet requestedActionCategories, global::Microsoft.VisualStudio.Text.SnapshotSpan range, global::System.Threading.CancellationToken cancellationToken) {
            global::System.Threading.Tasks.Task<bool> retval;
            HasSuggestedActionsStateMachine __stateMachine = new HasSuggestedActionsStateMachine();
            __stateMachine.builder = AsyncTaskMethodBuilder_1_System_Boolean.Create();
            // -1 marks a fresh start; MoveNext treats any state other than 0 as first entry.
            __stateMachine.state = -1;
            AsyncTaskMethodBuilder_1_System_Boolean __builder;
            // The parameters are stored as the general Arguments type on the state machine, and
            // MoveNext casts them back to this three-argument form on first entry.
            global::PostSharp.Aspects.Internals.Arguments<global::Microsoft.VisualStudio.Language.Intellisense.ISuggestedActionCategorySet, global::Microsoft.VisualStudio.Text.SnapshotSpan, global::System.Threading.CancellationToken> __arguments = new PostSharp.Aspects.Internals.Arguments<global::Microsoft.VisualStudio.Language.Intellisense.ISuggestedActionCategorySet, global::Microsoft.VisualStudio.Text.SnapshotSpan, global::System.Threading.CancellationToken>();
            __arguments.Arg0 = requestedActionCategories;
            __arguments.Arg1 = range;
            __arguments.Arg2 = cancellationToken;
            __stateMachine.arguments = __arguments;
            __stateMachine.instance = this;
            __builder = __stateMachine.builder;
            __builder.Start<HasSuggestedActionsStateMachine>(ref __stateMachine);
            if (__stateMachine.state == -3) {
                retval = null;
            } else {
                retval = __stateMachine.builder.Task;
            }
            return retval;
        }

        // Returns the inner source's task when the package is ready and ShowSmartTags is on, and
        // an already completed false task otherwise. When only the option is off, both trace lines
        // are written. The inner task is returned, not awaited, so its exceptions surface when the
        // state machine calls GetResult.
        [global::PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100663473)]
        private global::System.Threading.Tasks.Task<bool> HasSuggestedActionsCoreAsync(global::Microsoft.VisualStudio.Language.Intellisense.ISuggestedActionCategorySet requestedActionCategories, global::Microsoft.VisualStudio.Text.SnapshotSpan range, global::System.Threading.CancellationToken cancellationToken) {
            if (CanExecute) {
                if (options.Value.EditorOptions.ShowSmartTags) {
                    return sourceImpl.Value.HasSuggestedActionsAsync(requestedActionCategories, range, cancellationToken);
                } else {
                    PostSharp.Settings.TraceUtility.TraceInformation("HasSuggestedActionsAsync: ShowSmartTags is false");
                }
            }
            PostSharp.Settings.TraceUtility.TraceInformation("Cannot execute SuggestedActionSource.HasSuggestedActionsAsync because PostSharpPackage is not fully initialized yet.");
            return Task.FromResult<bool>(false);
        }

        // A reference type, so the ref passed to Start and AwaitUnsafeOnCompleted points at this
        // same object and SetStateMachine can stay empty. States: -1 is not started or resumed, 0
        // is awaiting the core task, -2 is completed through the builder, and -3 means no task was
        // produced.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        private sealed class HasSuggestedActionsStateMachine : IAsyncStateMachine {
            public int state;
            public AsyncTaskMethodBuilder_1_System_Boolean builder;
            public PostSharp.Aspects.Arguments arguments;
            public object instance;

            private PostSharp.Aspects.MethodExecutionArgs __aspectInfo;
            private global::System.Reflection.MethodBase __method;
            private global::System.Runtime.CompilerServices.TaskAwaiter<bool> __taskAwaiter1;

            /// <summary>
            /// On first entry it calls HasSuggestedActionsCoreAsync with the stored arguments. A
            /// completed task yields its result at once. An incomplete one stores the awaiter, sets
            /// state 0 and schedules this method as the continuation, which later takes the else
            /// branch, clears the awaiter and reads the result. completion records the exit: 0
            /// suspend, 1 finish with __retVal, 2 null task.
            /// </summary>
            void IAsyncStateMachine.MoveNext() {
                bool __retVal = default(bool);
                global::System.Runtime.CompilerServices.TaskAwaiter<bool> awaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<bool>);
                HasSuggestedActionsStateMachine stateMachine = null;
                int currentState = this.state;
                int completion = 1;
                int awaitState = -1;
                try {
                    try {
                        if (currentState != 0) {
                            PostSharp.VisualStudio.SinceVS140.View.SuggestedActions.SuggestedActionSource __target = (PostSharp.VisualStudio.SinceVS140.View.SuggestedActions.SuggestedActionSource)(this.instance);
                            PostSharp.Aspects.Internals.Arguments<global::Microsoft.VisualStudio.Language.Intellisense.ISuggestedActionCategorySet, global::Microsoft.VisualStudio.Text.SnapshotSpan, global::System.Threading.CancellationToken> __arguments = (PostSharp.Aspects.Internals.Arguments<global::Microsoft.VisualStudio.Language.Intellisense.ISuggestedActionCategorySet, global::Microsoft.VisualStudio.Text.SnapshotSpan, global::System.Threading.CancellationToken>)(this.arguments);
                            Task<global::System.Boolean> __task = __target.HasSuggestedActionsCoreAsync(__arguments.Arg0, __arguments.Arg1, __arguments.Arg2);
                            // A null task cannot be awaited. Completion 2 leads to state -3, which
                            // HasSuggestedActionsAsync turns into a null return, and the builder
                            // is never given a result.
                            if (__task == null) {
                                completion = 2;
                            } else {
                                awaiter = __task.GetAwaiter();
                                if (awaiter.IsCompleted) {
                                    __retVal = awaiter.GetResult();
                                    completion = 1;
                                } else {
                                    this.state = 0;
                                    __taskAwaiter1 = awaiter;
                                    stateMachine = this;
                                    awaitState = 0;
                                    completion = 0;
                                }
                            }
                        } else {
                            awaiter = __taskAwaiter1;
                            __taskAwaiter1 = default(global::System.Runtime.CompilerServices.TaskAwaiter<bool>);
                            this.state = currentState = -1;
                            __retVal = awaiter.GetResult();
                            completion = 1;
                        }
                    } catch(Exception __exception) {
                        __aspectInfo = new PostSharp.Aspects.MethodExecutionArgs(default(object), default(global::PostSharp.Aspects.Arguments));
                        __method = global::PostSharp.ImplementationDetails.AspectBindings.SuggestedActionSourceAspects._b;
                        __aspectInfo.Method = __method;
                        __aspectInfo.Exception = __exception;
                        global::PostSharp.ImplementationDetails.AspectBindings.SuggestedActionSourceAspects.a116.OnException(__aspectInfo);
                        switch (__aspectInfo.FlowBehavior) {
                        case PostSharp.Aspects.FlowBehavior.Continue:
                        case PostSharp.Aspects.FlowBehavior.Return:
                            __aspectInfo.Exception = null;
                            completion = 1;
                            awaitState = -1;
                            break;
                        case PostSharp.Aspects.FlowBehavior.ThrowException:
                            throw __aspectInfo.Exception;
                        default:
                            throw;
                        }
                    }
                } catch (Exception exception) {
                    this.state = -2;
                    builder.SetException(exception);
                    return;
                }
                switch (completion) {
                case 0:
                    // awaitState is 0 only when an incomplete awaiter was just stored, so only
                    // that path schedules a resume.
                    if (awaitState == 0) {
                        builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<bool>, HasSuggestedActionsStateMachine>(ref awaiter, ref stateMachine);
                    }
                    return;
                case 1:
                    this.state = -2;
                    builder.SetResult(__retVal);
                    return;
                default:
                    this.state = -3;
                    return;
                }
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
            }
        }

        // Lock-free combine: it builds original + value and publishes it with CompareExchange only
        // if the field still holds original; otherwise it retries with the value just seen.
        // Example: two threads both read null, the first swaps in A, and the second's exchange
        // returns A instead of null. The second thread then retries and stores A + B rather than
        // losing A.
        [global::PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100663475)]
        private void AddSuggestedActionsChangedHandler(global::System.EventHandler<global::System.EventArgs> value) {
            global::System.EventHandler<global::System.EventArgs> original;
            global::System.EventHandler<global::System.EventArgs> previous = this.suggestedActionsChangedHandlers;
            do {
                original = previous;
                global::System.EventHandler<global::System.EventArgs> modified = original + value;
                previous = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler<global::System.EventArgs>>(ref this.suggestedActionsChangedHandlers, modified, original);
            } while (previous != original);
        }

        // Same retry loop, using delegate subtraction. Removing the only handler stores null, and
        // removing one that is absent returns original, so the loop ends after one exchange. If
        // the same handler was added twice, one occurrence is removed.
        [global::PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100663476)]
        private void RemoveSuggestedActionsChangedHandler(global::System.EventHandler<global::System.EventArgs> value) {
            global::System.EventHandler<global::System.EventArgs> original;
            global::System.EventHandler<global::System.EventArgs> previous = this.suggestedActionsChangedHandlers;
            do {
                original = previous;
                global::System.EventHandler<global::System.EventArgs> modified = original - value;
                previous = global::System.Threading.Interlocked.CompareExchange<global::System.EventHandler<global::System.EventArgs>>(ref this.suggestedActionsChangedHandlers, modified, original);
            } while (previous != original);
        }

        // Invokes the handler synchronously. An exception from it propagates back through the
        // interceptor and OnSuggestedActionsChanged to whoever raised the inner event, and later
        // handlers in the multicast delegate do not run.
        [global::PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100663516)]
        private void InvokeSuggestedActionsChangedHandler(global::System.Delegate handler, object sender, global::System.EventArgs e) {
            ((global::System.EventHandler<global::System.EventArgs>)(handler)).Invoke(sender, e);
        }

        // Attach, detach and deserialization calls go straight to the aggregatable aspect, and its
        // results are returned unchanged.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        bool global::PostSharp.Patterns.Model.IAttachable.AttachToParent(global::PostSharp.Patterns.Model.RelationshipInfo relationshipInfo, global::PostSharp.Patterns.Model.IAttacher attacher, object attacherState) {
            return ((global::PostSharp.Patterns.Model.IAttachable)(this.aggregatableAspect)).AttachToParent(relationshipInfo, attacher, attacherState);
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        bool global::PostSharp.Patterns.Model.IAttachable.DetachFromParent() {
            return ((global::PostSharp.Patterns.Model.IAttachable)(this.aggregatableAspect)).DetachFromParent();
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        void global::PostSharp.Patterns.Model.IAttachable.OnDeserialization(object caller) {
            ((global::PostSharp.Patterns.Model.IAttachable)(this.aggregatableAspect)).OnDeserialization(caller);
        }

        // Parent, ParentRelationship and both change events are read from or subscribed on the
        // aggregatable aspect, so handlers added here are held there, not in this object.
        global::System.Object global::PostSharp.Patterns.Model.IAggregatable.Parent {
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get {
                return ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).Parent;
            }
        }

        event global::System.EventHandler global::PostSharp.Patterns.Model.IAggregatable.ParentChanged {
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            add {
                ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).ParentChanged += value;
            }
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            remove {
                ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).ParentChanged -= value;
            }
        }

        event global::System.EventHandler<global::PostSharp.Patterns.Model.AncestorChangedEventArgs> global::PostSharp.Patterns.Model.IAggregatable.AncestorChanged {
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            add {
                ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).AncestorChanged += value;
            }
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            remove {
                ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).AncestorChanged -= value;
            }
        }

        global::PostSharp.Patterns.Model.RelationshipKind global::PostSharp.Patterns.Model.IAggregatable.ParentRelationship {
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get {
                return ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).ParentRelationship;
            }
        }

        // Calls the aggregatable aspect's interface method directly, not the protected
        // VisitChildren below, so a derived override of that method is not reached from this
        // interface member.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        bool global::PostSharp.Patterns.Model.IAggregatable.VisitChildren(global::PostSharp.Patterns.Model.ChildVisitor visitor, [global::System.Runtime.InteropServices.OptionalAttribute] global::PostSharp.Patterns.Model.ChildVisitorOptions options, [global::System.Runtime.InteropServices.OptionalAttribute] object state) {
            return ((global::PostSharp.Patterns.Model.IAggregatable)(this.aggregatableAspect)).VisitChildren(visitor, options, state);
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected virtual bool VisitChildren(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, object state) {
            return this.aggregatableAspect.VisitChildren(visitor, options, state);
        }

        // Forwards to the immutable aspect viewed as AggregatableClientAttribute, not to the
        // aggregatable aspect used by OnAspectChildAttached.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        [global::PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100663496)]
        protected virtual void OnChildAttached(object child, global::PostSharp.Patterns.Model.ChildInfo childInfo) {
            ((global::PostSharp.Patterns.Model.AggregatableClientAttribute)(this.immutableAspect)).OnChildAttached(child, childInfo);
        }

        // Child detachment goes to the aggregatable aspect, unlike attachment through
        // OnChildAttached.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected virtual void OnChildDetached(object child, global::PostSharp.Patterns.Model.ChildInfo childInfo) {
            this.aggregatableAspect.OnChildDetached(child, childInfo);
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected virtual void OnAncestorChanged(global::PostSharp.Patterns.Model.AncestorChangedEventArgs args) {
            this.aggregatableAspect.OnAncestorChanged(args);
        }

        // Parent changes on this path reach the immutable aspect viewed as ThreadAwareAttribute.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        [global::PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute(100663498)]
        protected virtual void OnParentChanged() {
            ((global::PostSharp.Patterns.Threading.ThreadAwareAttribute)(this.immutableAspect)).OnParentChanged();
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected virtual bool VisitChildrenCore(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, object state) {
            return this.aggregatableAspect.VisitChildrenCore(visitor, options, state);
        }

        // All thread-awareness members here read from the immutable aspect, so the concurrency
        // controller reported for this object is whatever that aspect returns.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        void global::PostSharp.Patterns.Threading.IThreadAware.OnParentControllerChanged(global::PostSharp.Patterns.Threading.IConcurrencyController parentController) {
            ((global::PostSharp.Patterns.Threading.IThreadAware)(this.immutableAspect)).OnParentControllerChanged(parentController);
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        [global::PostSharp.Constraints.InternalAttribute(AttributeId = -9126100457818530986L)]
        protected virtual PostSharp.Patterns.Threading.ThreadAwareAttribute __GetThreadAwareImpl() {
            return ((global::PostSharp.Patterns.Threading.ThreadAwareAttribute)(this.immutableAspect)).__GetThreadAwareImpl();
        }

        global::PostSharp.Patterns.Threading.IConcurrencyController global::PostSharp.Patterns.Threading.IThreadAware.ConcurrencyController {
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
            get {
                return ((global::PostSharp.Patterns.Threading.IThreadAware)(this.immutableAspect)).ConcurrencyController;
            }
        }

        // Shallow copy: the clone shares buffer, view, options and the very same sourceImpl Lazy,
        // whose factory is bound to the original's CreateSource. Change events from that inner
        // source therefore reach the original's subscribers. Aspects are then set up with reason
        // Clone, and each of the clone's aspects receives the original's aspect through OnCloned.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected virtual object MemberwiseClone() {
            SuggestedActionSource clone = (SuggestedActionSource)base.MemberwiseClone();
            clone.InitializeAspects(global::PostSharp.Aspects.Advices.AspectInitializationReason.Clone);
            ((global::PostSharp.Aspects.InstanceLevelAspect)(clone.aggregatableAspect)).OnCloned((global::PostSharp.Aspects.ICloneAwareAspect)this.aggregatableAspect);
            ((global::PostSharp.Aspects.InstanceLevelAspect)(clone.immutableAspect)).OnCloned((global::PostSharp.Aspects.ICloneAwareAspect)this.immutableAspect);
            return (object)clone;
        }

        // The aggregatable aspect is notified before the immutable one.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected virtual void OnInstanceConstructed() {
            this.aggregatableAspect.OnInstanceConstructed();
            ((global::PostSharp.Patterns.Model.AggregatableClientAttribute)(this.immutableAspect)).OnInstanceConstructed();
        }

        // Deserialization entry point; the constructor calls the same overload with the
        // Constructor reason and MemberwiseClone calls it with Clone.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        protected virtual void InitializeAspects() {
            this.InitializeAspects(global::PostSharp.Aspects.Advices.AspectInitializationReason.Deserialization);
        }

        // Runs before the first instance is built, so the shared aspect bindings are initialized
        // before the constructor reads them.
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute]
        static SuggestedActionSource () {
            global::PostSharp.ImplementationDetails.AspectBindings.SuggestedActionSourceAspects.Initialize();
        }

        // Protected, taking a ConstructorDepth. The aspect fields are filled from shared instances
        // only when still null. InitializeAspects runs before any own field is assigned, so at
        // that point buffer, view, options and sourceImpl are still null.
        [global::PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute(100663469)]
        protected SuggestedActionSource(global::Microsoft.VisualStudio.Text.ITextBuffer buffer, global::Microsoft.VisualStudio.Text.Editor.ITextView view, global::System.ComponentModel.Composition.ICompositionService compositionService, global::System.Lazy<PostSharp.VisualStudio.Services.Configuration.IOptionsService> options, PostSharp.Aspects.ConstructorDepth __depth) {
            if ((this.aggregatableAspect == null)) {
                this.aggregatableAspect = global::PostSharp.ImplementationDetails.AspectBindings.SuggestedActionSourceAspects.a190;
            }
            if ((this.immutableAspect == null)) {
                this.immutableAspect = global::PostSharp.ImplementationDetails.AspectBindings.SuggestedActionSourceAspects.a112;
            }
            this.InitializeAspects(global::PostSharp.Aspects.Advices.AspectInitializationReason.Constructor);
            this.buffer = buffer;
            this.view = view;
            this.compositionService = compositionService;
            this.options = options;
            // Lazy with a factory uses ExecutionAndPublication, so concurrent first reads of Value
            // run CreateSource once. If it throws, the exception is cached and every later Value
            // read rethrows it, each time reaching the calling member's OnException handling.
            this.sourceImpl = new global::System.Lazy<global::Microsoft.VisualStudio.Language.Intellisense.ISuggestedActionsSource>(this.CreateSource);
            // OnInstanceConstructed runs only when __depth.IsZero; at any other depth the
            // constructor returns without it.
            if (__depth.IsZero) {
                this.OnInstanceConstructed();
            }
        }
    }
}
