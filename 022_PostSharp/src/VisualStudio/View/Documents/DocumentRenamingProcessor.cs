/*
 * Passes file-rename notifications to a listener that is fetched asynchronously, and runs each
 * call through an actor aspect. OnFilesRenamedAsync packs its arguments into interception args and
 * starts InterceptionStateMachine, which awaits DispatchedMethodAspect.OnInvokeAsync. That aspect
 * receives AsyncInvocationBinding, whose InvokeAsync unpacks the arguments and calls
 * OnFilesRenamedCoreAsync. That method's FilesRenamedStateMachine awaits the listener from
 * RenamedFilesEvents and calls OnFilesRenamed on it. The aggregatable and actor aspect instances
 * are created by InitializeAspectsCore, and most interface members forward to them, so that method
 * must run before any of those members is used.
 */
namespace PostSharp.VisualStudio.View.Documents
{
    /// <summary>
    /// The actor aspect instance kept in actorAttribute supplies this type's Dispatcher,
    /// concurrency controller and thread-aware members.
    /// </summary>
    [PostSharp.Patterns.Threading.Actor]
    public sealed class DocumentRenamingProcessor : PostSharp.Patterns.Model.IAttachable
      , PostSharp.Patterns.Threading.IActor
    {
        /// <summary>
        /// Backing store for RenamedFilesEvents. Only GetRenamedFilesEvents and
        /// SetRenamedFilesEvents read or write it, and RenamedFilesEventsBinding calls those two
        /// methods.
        /// </summary>
        private PostSharp.VisualStudio.Services.Locator.AsyncRef<IRenamedFilesEventsListener> renamedFilesEvents;

        /// <summary>
        /// Excluded from serialization. InitializeAspectsCore assigns the per-instance actor aspect
        /// here.
        /// </summary>
        [System.NonSerialized]
        private PostSharp.Patterns.Threading.ActorAttribute actorAttribute;

        /// <summary>
        /// Excluded from serialization. It holds the parent and child relationship state that the
        /// IAggregatable and IAttachable members forward to.
        /// </summary>
        [System.NonSerialized]
        private PostSharp.Patterns.Model.AggregatableAttribute aggregatableAttribute;

        /// <summary>
        /// Reads do not touch the field directly; they go through OwnImportAspect. Writes go
        /// straight to SetRenamedFilesEvents without involving the aspect.
        /// </summary>
        private PostSharp.VisualStudio.Services.Locator.AsyncRef<IRenamedFilesEventsListener> RenamedFilesEvents
        {
            [PostSharp.Aspects.Internals.DebuggerTargetMethod(100668616)]
            get
            {
                PostSharp.VisualStudio.Services.Locator.AsyncRef<IRenamedFilesEventsListener> value;
                // The aspect gets this instance and the binding singleton and returns the value
                // through the out parameter. Through the binding it can read or replace the
                // backing field.
                PostSharp.ImplementationDetails.AspectBindings.DocumentRenamingProcessorAspects.OwnImportAspect.OnGetAsyncValue<IRenamedFilesEventsListener>(this, DocumentRenamingProcessor.RenamedFilesEventsBinding.singleton, out value);
                return value;
            }

            [PostSharp.Aspects.Internals.DebuggerTargetMethod(100668617)]
            set
            {
                SetRenamedFilesEvents(value);
            }
        }

        /// <summary>
        /// Public entry point. It does not run the rename logic itself: it builds interception
        /// arguments and lets the dispatched-method aspect decide how and when
        /// OnFilesRenamedCoreAsync runs.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerTargetMethod(100668618)]
        [PostSharp.Aspects.Internals.DebuggerBindingMethod(100668638)]
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(DocumentRenamingProcessor.InterceptionStateMachine))]
        public System.Threading.Tasks.Task OnFilesRenamedAsync(int count, string[] oldNames, string[] newNames)
        {
            System.Threading.Tasks.Task task;
            DocumentRenamingProcessor.InterceptionStateMachine stateMachine = new DocumentRenamingProcessor.InterceptionStateMachine();
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.state = -1;
            DocumentRenamingProcessor target = this;
            System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
            PostSharp.Aspects.Internals.AsyncMethodBinding oldBinding;
            PostSharp.Aspects.Internals.AsyncMethodInterceptionArgsImpl aspectArgs;
            // The order Arg0 = count, Arg1 = oldNames, Arg2 = newNames must match the unpacking in
            // AsyncInvocationBinding.InvokeAsync, or the two arrays would be swapped.
            PostSharp.Aspects.Internals.Arguments<int, string[], string[]> arguments = new PostSharp.Aspects.Internals.Arguments<int, string[], string[]>();
            arguments.Arg0 = count;
            arguments.Arg1 = oldNames;
            arguments.Arg2 = newNames;
            // aspectArgs pairs the target with the packed arguments. Method and TypedBinding, set
            // below, tell the aspect which method is intercepted and how to invoke its real body.
            aspectArgs = new PostSharp.Aspects.Internals.AsyncMethodInterceptionArgsImpl(target, arguments);
            aspectArgs.DeclarationIdentifier = new PostSharp.Reflection.DeclarationIdentifier(-5680907140232183806L);
            oldBinding = null;
            aspectArgs.Method = PostSharp.ImplementationDetails.AspectBindings.DocumentRenamingProcessorAspects.OnFilesRenamedMethod;
            aspectArgs.TypedBinding = DocumentRenamingProcessor.AsyncInvocationBinding.singleton;
            stateMachine.aspectArgs = aspectArgs;
            stateMachine.oldBinding = oldBinding;
            stateMachine.instance = this;
            builder = stateMachine.builder;
            // Start runs MoveNext synchronously up to the first await that has not completed. The
            // task returned below finishes when the state machine calls SetResult or SetException.
            builder.Start<DocumentRenamingProcessor.InterceptionStateMachine>(ref stateMachine);
            task = stateMachine.builder.Task;
            return task;
        }

        /// <summary>
        /// Registered with the aggregatable aspect as its OnChildDetachedMethod callback, and it
        /// hands the call back to that aspect.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        protected void OnChildDetached(object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            aggregatableAttribute.OnChildDetached(child, childInfo);
        }

        /// <summary>
        /// Child attachment goes first to the actor aspect, not the aggregatable one. The route to
        /// the aggregatable's own handler is OnChildAttachedBase, which is given to the actor as
        /// OnChildAttachedBaseMethod.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        [PostSharp.Aspects.Internals.DebuggerTargetMethod(100668610)]
        protected void OnChildAttached(object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            actorAttribute.OnChildAttached(child, childInfo);
        }

        /// <summary>
        /// Given to the actor aspect as its VisitChildrenMethod. It answers from the aggregatable
        /// aspect's core visit.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        protected bool VisitChildrenCore(PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
        {
            return aggregatableAttribute.VisitChildrenCore(visitor, options, state);
        }

        /// <summary>
        /// Registered with the aggregatable aspect as __GetCanonicalAggregatableAttributeMethod and
        /// answered by that same aspect.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        [PostSharp.Constraints.Internal(AttributeId = 978884380863492592L)]
        protected PostSharp.Patterns.Model.AggregatableAttribute __GetCanonicalAggregatableAttribute()
        {
            return aggregatableAttribute.__GetCanonicalAggregatableAttribute();
        }

        /// <summary>
        /// Registered as the aggregatable aspect's OnAncestorChangedMethod callback.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        protected void OnAncestorChanged(PostSharp.Patterns.Model.AncestorChangedEventArgs args)
        {
            aggregatableAttribute.OnAncestorChanged(args);
        }

        /// <summary>
        /// Parent changes reach the actor aspect first. The aggregatable's handler is reached
        /// through OnParentChangedBase, which is handed to the actor as OnParentChangedMethod.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerTargetMethod(100668611)]
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        protected void OnParentChanged()
        {
            actorAttribute.OnParentChanged();
        }

        /// <summary>
        /// Registered as the aggregatable aspect's VisitChildrenVirtualMethod. It is the
        /// overridable entry point for walking children.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        protected bool VisitChildren(PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state)
        {
            return aggregatableAttribute.VisitChildren(visitor, options, state);
        }

        /// <summary>
        /// Attaching to or detaching from a parent is handled entirely by the aggregatable aspect,
        /// and its boolean result is returned unchanged.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        bool PostSharp.Patterns.Model.IAttachable.AttachToParent(PostSharp.Patterns.Model.RelationshipInfo relationshipInfo, PostSharp.Patterns.Model.IAttacher attacher, object attacherState)
        {
            return ((PostSharp.Patterns.Model.IAttachable)aggregatableAttribute).AttachToParent(relationshipInfo, attacher, attacherState);
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        bool PostSharp.Patterns.Model.IAttachable.DetachFromParent()
        {
            return ((PostSharp.Patterns.Model.IAttachable)aggregatableAttribute).DetachFromParent();
        }

        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        void PostSharp.Patterns.Model.IAttachable.OnDeserialization(object caller)
        {
            ((PostSharp.Patterns.Model.IAttachable)aggregatableAttribute).OnDeserialization(caller);
        }

        /// <summary>
        /// The parent object is stored by the aggregatable aspect, not by this type.
        /// </summary>
        object PostSharp.Patterns.Model.IAggregatable.Parent
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
            get
            {
                return ((PostSharp.Patterns.Model.IAggregatable)aggregatableAttribute).Parent;
            }
        }

        /// <summary>
        /// Subscriptions are added to and removed from the aggregatable aspect's event, so handlers
        /// live there and are raised by it.
        /// </summary>
        event System.EventHandler PostSharp.Patterns.Model.IAggregatable.ParentChanged
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
            add
            {
                ((PostSharp.Patterns.Model.IAggregatable)aggregatableAttribute).ParentChanged += value;
            }

            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
            remove
            {
                ((PostSharp.Patterns.Model.IAggregatable)aggregatableAttribute).ParentChanged -= value;
            }
        }

        /// <summary>
        /// Same forwarding as ParentChanged, for ancestor changes anywhere up the parent chain.
        /// </summary>
        event System.EventHandler<PostSharp.Patterns.Model.AncestorChangedEventArgs> PostSharp.Patterns.Model.IAggregatable.AncestorChanged
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
            add
            {
                ((PostSharp.Patterns.Model.IAggregatable)aggregatableAttribute).AncestorChanged += value;
            }

            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
            remove
            {
                ((PostSharp.Patterns.Model.IAggregatable)aggregatableAttribute).AncestorChanged -= value;
            }
        }

        /// <summary>
        /// The kind of relationship to the current parent is also read from the aggregatable
        /// aspect.
        /// </summary>
        PostSharp.Patterns.Model.RelationshipKind PostSharp.Patterns.Model.IAggregatable.ParentRelationship
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
            get
            {
                return ((PostSharp.Patterns.Model.IAggregatable)aggregatableAttribute).ParentRelationship;
            }
        }

        /// <summary>
        /// Interface form with optional options and state. Its result comes from the aggregatable
        /// aspect.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        bool PostSharp.Patterns.Model.IAggregatable.VisitChildren(PostSharp.Patterns.Model.ChildVisitor visitor, [System.Runtime.InteropServices.Optional] PostSharp.Patterns.Model.ChildVisitorOptions options, [System.Runtime.InteropServices.Optional] object state)
        {
            return ((PostSharp.Patterns.Model.IAggregatable)aggregatableAttribute).VisitChildren(visitor, options, state);
        }

        /// <summary>
        /// Given to the actor aspect as __GetThreadAwareImplMethod. It returns the thread-aware
        /// implementation that the actor aspect reports.
        /// </summary>
        [PostSharp.Constraints.Internal(AttributeId = -9126100456100678201L)]
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        protected PostSharp.Patterns.Threading.ThreadAwareAttribute __GetThreadAwareImpl()
        {
            return actorAttribute.__GetThreadAwareImpl();
        }

        /// <summary>
        /// Reached only through the actor aspect, which holds it as OnChildAttachedBaseMethod. It
        /// completes the attachment in the aggregatable aspect.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerSourceMethod(100668592)]
        private void OnChildAttachedBase(object child, PostSharp.Patterns.Model.ChildInfo childInfo)
        {
            aggregatableAttribute.OnChildAttached(child, childInfo);
        }

        /// <summary>
        /// Reached through the actor aspect's OnParentChangedMethod. It lets the aggregatable
        /// aspect update after the actor has handled the change.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerSourceMethod(100668596)]
        private void OnParentChangedBase()
        {
            aggregatableAttribute.OnParentChanged();
        }

        /// <summary>
        /// Both Dispatcher properties, for IActor and for IDispatcherObject, come from the same
        /// actor aspect instance.
        /// </summary>
        PostSharp.Patterns.Threading.IActorDispatcher PostSharp.Patterns.Threading.IActor.Dispatcher
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
            get
            {
                return ((PostSharp.Patterns.Threading.IActor)actorAttribute).Dispatcher;
            }
        }

        PostSharp.Patterns.Threading.IDispatcher PostSharp.Patterns.Threading.IDispatcherObject.Dispatcher
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
            get
            {
                return ((PostSharp.Patterns.Threading.IDispatcherObject)actorAttribute).Dispatcher;
            }
        }

        /// <summary>
        /// A new parent concurrency controller is reported to the actor aspect, which owns the
        /// thread-aware state.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        void PostSharp.Patterns.Threading.IThreadAware.OnParentControllerChanged(PostSharp.Patterns.Threading.IConcurrencyController parentController)
        {
            ((PostSharp.Patterns.Threading.IThreadAware)actorAttribute).OnParentControllerChanged(parentController);
        }

        /// <summary>
        /// The current concurrency controller is read from the actor aspect.
        /// </summary>
        PostSharp.Patterns.Threading.IConcurrencyController PostSharp.Patterns.Threading.IThreadAware.ConcurrencyController
        {
            [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
            get
            {
                return ((PostSharp.Patterns.Threading.IThreadAware)actorAttribute).ConcurrencyController;
            }
        }

        /// <summary>
        /// Plain field read, used by RenamedFilesEventsBinding.GetValue so that reading the value
        /// does not re-enter the property and its aspect.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerSourceMethod(100668587)]
        private PostSharp.VisualStudio.Services.Locator.AsyncRef<IRenamedFilesEventsListener> GetRenamedFilesEvents()
        {
            return renamedFilesEvents;
        }

        /// <summary>
        /// Plain field write, used by the property setter and by
        /// RenamedFilesEventsBinding.SetValue.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerSourceMethod(100668588)]
        private void SetRenamedFilesEvents(PostSharp.VisualStudio.Services.Locator.AsyncRef<IRenamedFilesEventsListener> value)
        {
            renamedFilesEvents = value;
        }

        /// <summary>
        /// Real body of the rename handling. It is reached through
        /// AsyncInvocationBinding.InvokeAsync after the dispatched-method aspect has accepted the
        /// call.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(DocumentRenamingProcessor.FilesRenamedStateMachine))]
        [PostSharp.Aspects.Internals.DebuggerSourceMethod(100668589)]
        private System.Threading.Tasks.Task OnFilesRenamedCoreAsync(int count, string[] oldNames, string[] newNames)
        {
            // The state machine is a struct started by ref. Per standard async-builder behaviour,
            // it is boxed only when an await has to suspend.
            DocumentRenamingProcessor.FilesRenamedStateMachine stateMachine = default;
            stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            stateMachine.processor = this;
            stateMachine.count = count;
            stateMachine.oldNames = oldNames;
            stateMachine.newNames = newNames;
            stateMachine.state = -1;
            stateMachine.builder.Start<DocumentRenamingProcessor.FilesRenamedStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Lets aspects be initialized on demand, with the Manual reason, instead of only from the
        /// constructor or a clone.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        protected void InitializeAspects()
        {
            InitializeAspectsCore(PostSharp.Aspects.Advices.AspectInitializationReason.Manual);
        }

        /// <summary>
        /// The aggregatable aspect is created before the actor aspect because OnChildAttachedBase,
        /// OnParentChangedBase and VisitChildrenCore, which are handed to the actor, read
        /// aggregatableAttribute.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        private void InitializeAspectsCore(PostSharp.Aspects.Advices.AspectInitializationReason reason)
        {
            // CreateInstance yields a new aspect object for this instance, replacing the shared
            // object the constructor may have put in the field.
            aggregatableAttribute = (PostSharp.Patterns.Model.AggregatableAttribute)PostSharp.ImplementationDetails.AspectBindings.DocumentRenamingProcessorAspects.AggregatableAspect.CreateInstance(new PostSharp.Aspects.AdviceArgs(this));
            // Each callback is bound to this instance, so the aspect can call back into the type's
            // own forwarding methods.
            aggregatableAttribute.VisitChildrenVirtualMethod = new System.Func<PostSharp.Patterns.Model.ChildVisitor, PostSharp.Patterns.Model.ChildVisitorOptions, object, bool>(VisitChildren);
            aggregatableAttribute.OnChildAttachedMethod = new System.Action<object, PostSharp.Patterns.Model.ChildInfo>(OnChildAttached);
            aggregatableAttribute.OnChildDetachedMethod = new System.Action<object, PostSharp.Patterns.Model.ChildInfo>(OnChildDetached);
            aggregatableAttribute.__GetCanonicalAggregatableAttributeMethod = new System.Func<PostSharp.Patterns.Model.AggregatableAttribute>(__GetCanonicalAggregatableAttribute);
            aggregatableAttribute.OnParentChangedMethod = new System.Action(OnParentChanged);
            aggregatableAttribute.OnAncestorChangedMethod = new System.Action<PostSharp.Patterns.Model.AncestorChangedEventArgs>(OnAncestorChanged);
            // Runtime initialization runs first in its parameterless form and then with the
            // initialization reason.
            aggregatableAttribute.RuntimeInitializeInstance();
            aggregatableAttribute.RuntimeInitializeInstance(reason);
            actorAttribute = (PostSharp.Patterns.Threading.ActorAttribute)PostSharp.ImplementationDetails.AspectBindings.DocumentRenamingProcessorAspects.ActorAspect.CreateInstance(new PostSharp.Aspects.AdviceArgs(this));
            actorAttribute.VisitChildrenMethod = new System.Func<PostSharp.Patterns.Model.ChildVisitor, PostSharp.Patterns.Model.ChildVisitorOptions, object, bool>(VisitChildrenCore);
            actorAttribute.OnParentChangedMethod = new System.Action(OnParentChangedBase);
            actorAttribute.__GetThreadAwareImplMethod = new System.Func<PostSharp.Patterns.Threading.ThreadAwareAttribute>(__GetThreadAwareImpl);
            // The actor aspect is given an empty base-finalize action, so finalization has nothing
            // further to chain to.
            actorAttribute.BaseFinalizeMethod = new System.Action(() => { });
            actorAttribute.OnChildAttachedBaseMethod = new System.Action<object, PostSharp.Patterns.Model.ChildInfo>(OnChildAttachedBase);
            ((PostSharp.Patterns.Threading.ThreadAwareAttribute)actorAttribute).RuntimeInitializeInstance();
            actorAttribute.InitializeAspectInstance(reason);
            // OnAspectsInitialized is called only after both aspects exist and are wired,
            // aggregatable first and then actor.
            aggregatableAttribute.OnAspectsInitialized(reason);
            actorAttribute.OnAspectsInitialized(reason);
        }

        /// <summary>
        /// A shallow copy would share both aspect objects with the original. Re-running
        /// InitializeAspectsCore gives the clone its own aspects, and OnCloned then lets each new
        /// aspect copy what it needs from the original's aspect.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        protected object MemberwiseClone()
        {
            DocumentRenamingProcessor clone = (DocumentRenamingProcessor)base.MemberwiseClone();
            clone.InitializeAspectsCore(PostSharp.Aspects.Advices.AspectInitializationReason.Clone);
            clone.aggregatableAttribute.OnCloned(aggregatableAttribute);
            clone.actorAttribute.OnCloned(actorAttribute);
            return clone;
        }

        /// <summary>
        /// Called once construction is complete, notifying the aggregatable aspect first and then
        /// the actor aspect.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        protected void OnInstanceConstructed()
        {
            aggregatableAttribute.OnInstanceConstructed();
            actorAttribute.OnInstanceConstructed();
        }

        /// <summary>
        /// Runs the type's aspect-binding initialization before any instance is built or any static
        /// member is used.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        static DocumentRenamingProcessor()
        {
            PostSharp.ImplementationDetails.AspectBindings.DocumentRenamingProcessorAspects.Initialize();
        }

        /// <summary>
        /// On a new object both aspect fields start null, so they first receive the shared aspect
        /// objects. InitializeAspectsCore then replaces those with per-instance ones.
        /// </summary>
        protected DocumentRenamingProcessor(PostSharp.Aspects.ConstructorDepth __depth)
        {
            if (aggregatableAttribute == null)
            {
                aggregatableAttribute = PostSharp.ImplementationDetails.AspectBindings.DocumentRenamingProcessorAspects.AggregatableAspect;
            }

            if (actorAttribute == null)
            {
                actorAttribute = PostSharp.ImplementationDetails.AspectBindings.DocumentRenamingProcessorAspects.ActorAspect;
            }

            InitializeAspectsCore(PostSharp.Aspects.Advices.AspectInitializationReason.Constructor);
            // OnInstanceConstructed fires only when __depth.IsZero, so a constructor called at
            // another depth skips the notification.
            if (__depth.IsZero)
            {
                OnInstanceConstructed();
            }
        }

        /// <summary>
        /// Holds the arguments of OnFilesRenamedCoreAsync across the await. state is -1 while
        /// running, 0 while waiting for the listener, and -2 once finished.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct FilesRenamedStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
            public DocumentRenamingProcessor processor;
            public int count;
            public string[] oldNames;
            public string[] newNames;
            private System.Runtime.CompilerServices.TaskAwaiter<IRenamedFilesEventsListener> pendingAwaiter;

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                // currentState is 0 only when resuming after the listener lookup had to wait; any
                // other value means a fresh start.
                int currentState = state;
                DocumentRenamingProcessor owner = processor;
                try
                {
                    System.Runtime.CompilerServices.TaskAwaiter<IRenamedFilesEventsListener> awaiter;
                    if (currentState != 0)
                    {
                        // The listener is requested with the application-closing cancellation
                        // token. Cancellation or failure surfaces at GetResult below and is routed
                        // to SetException.
                        awaiter = owner.RenamedFilesEvents.GetValueAsync(PostSharp.Settings.ApplicationClosingCancellation.Token).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            int awaitingState = 0;
                            currentState = awaitingState;
                            state = awaitingState;
                            pendingAwaiter = awaiter;
                            // Records state 0 and the awaiter, then registers this machine as the
                            // continuation. MoveNext runs again when the lookup task finishes.
                            builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<IRenamedFilesEventsListener>, DocumentRenamingProcessor.FilesRenamedStateMachine>(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Resume path. The stored awaiter is taken and the field cleared so the
                        // machine does not keep the finished task alive.
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<IRenamedFilesEventsListener>);
                        int runningState = -1;
                        currentState = runningState;
                        state = runningState;
                    }

                    // The listener receives count, oldNames and newNames exactly as passed in. Any
                    // exception here, including from the listener, faults the returned task
                    // instead of escaping.
                    awaiter.GetResult().OnFilesRenamed(count, oldNames, newNames);
                }
                catch (System.Exception exception)
                {
                    // State -2 marks the machine as finished before the exception is placed on the
                    // task.
                    state = -2;
                    builder.SetException(exception);
                    return;
                }

                state = -2;
                builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Gives OwnImportAspect typed read and write access to the RenamedFilesEvents location
        /// through a single shared instance.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        private sealed class RenamedFilesEventsBinding : PostSharp.Aspects.Internals.LocationBinding<PostSharp.VisualStudio.Services.Locator.AsyncRef<IRenamedFilesEventsListener>>
        {
            public static DocumentRenamingProcessor.RenamedFilesEventsBinding singleton;
            private static PostSharp.Reflection.LocationInfo locationInfo;

            private RenamedFilesEventsBinding()
            {
            }

            static RenamedFilesEventsBinding()
            {
                // Finds the non-public instance accessors by their names and parameter types, once
                // per type. Renaming the property or changing its type would make GetMethod return
                // null here.
                locationInfo = PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(DocumentRenamingProcessor), typeof(DocumentRenamingProcessor).GetMethod("get_RenamedFilesEvents", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new System.Type[] { }, null), typeof(DocumentRenamingProcessor).GetMethod("set_RenamedFilesEvents", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new System.Type[] { typeof(PostSharp.VisualStudio.Services.Locator.AsyncRef<IRenamedFilesEventsListener>) }, null));
                singleton = new DocumentRenamingProcessor.RenamedFilesEventsBinding();
            }

            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier
            {
                get
                {
                    // Identifies the RenamedFilesEvents location to the aspect framework. The
                    // value is used only as an identifier.
                    return new PostSharp.Reflection.DeclarationIdentifier(-5680907140232183808L);
                }
            }

            public override PostSharp.Reflection.LocationInfo LocationInfo
            {
                get
                {
                    return locationInfo;
                }
            }

            /// <summary>
            /// The instance is cast to DocumentRenamingProcessor, so passing any other object
            /// throws InvalidCastException. The read goes to the backing field, not the property,
            /// to avoid calling the aspect again.
            /// </summary>
            public override PostSharp.VisualStudio.Services.Locator.AsyncRef<IRenamedFilesEventsListener> GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs)
            {
                PostSharp.VisualStudio.Services.Locator.AsyncRef<IRenamedFilesEventsListener> value = ((DocumentRenamingProcessor)instance).GetRenamedFilesEvents();
                return value;
            }

            /// <summary>
            /// Writes through SetRenamedFilesEvents, which replaces the backing field.
            /// </summary>
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, PostSharp.VisualStudio.Services.Locator.AsyncRef<IRenamedFilesEventsListener> value, object aspectArgs)
            {
                ((DocumentRenamingProcessor)instance).SetRenamedFilesEvents(value);
            }
        }

        /// <summary>
        /// State machine for the public OnFilesRenamedAsync. Its only await is the
        /// dispatched-method aspect's OnInvokeAsync, and it uses the same -1, 0 and -2 states as
        /// FilesRenamedStateMachine.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        private sealed class InterceptionStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
            public object instance;
            public PostSharp.Aspects.Internals.AsyncMethodInterceptionArgsImpl aspectArgs;
            public PostSharp.Aspects.Internals.AsyncMethodBinding oldBinding;
            private System.Runtime.CompilerServices.TaskAwaiter pendingAwaiter;

            public InterceptionStateMachine()
            {
            }

            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                try
                {
                    System.Runtime.CompilerServices.TaskAwaiter awaiter;
                    if (currentState != 0)
                    {
                        // The aspect receives the interception args built in OnFilesRenamedAsync,
                        // including the binding it can use to run the real body.
                        awaiter = PostSharp.ImplementationDetails.AspectBindings.DocumentRenamingProcessorAspects.DispatchedMethodAspect.OnInvokeAsync((PostSharp.Aspects.MethodInterceptionArgs)aspectArgs).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            // Records state 0 and the awaiter so the next MoveNext takes the
                            // resume branch.
                            state = currentState = 0;
                            pendingAwaiter = awaiter;
                            DocumentRenamingProcessor.InterceptionStateMachine self = this;
                            builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, DocumentRenamingProcessor.InterceptionStateMachine>(ref awaiter, ref self);
                            return;
                        }
                    }
                    else
                    {
                        // Resume branch. It takes the stored awaiter, clears it, and marks the
                        // machine as running.
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        state = currentState = -1;
                    }

                    // Rethrows any failure or cancellation of the aspect's task, so the catch
                    // below passes it to the public task.
                    awaiter.GetResult();
                }
                catch (System.Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }

                state = -2;
                builder.SetResult();
            }

            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
            }
        }

        /// <summary>
        /// Binding through which the dispatched-method aspect runs the real body of
        /// OnFilesRenamedAsync on a given instance.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode]
        private sealed class AsyncInvocationBinding : PostSharp.Aspects.Internals.AsyncMethodBinding
        {
            private AsyncInvocationBinding()
            {
            }

            public static DocumentRenamingProcessor.AsyncInvocationBinding singleton = new DocumentRenamingProcessor.AsyncInvocationBinding();

            /// <summary>
            /// Both casts rely on OnFilesRenamedAsync having packed an Arguments&lt;int, string[],
            /// string[]&gt; for a DocumentRenamingProcessor target.
            /// </summary>
            public override System.Threading.Tasks.Task InvokeAsync(ref object instance, PostSharp.Aspects.Arguments arguments, object aspectArgs)
            {
                DocumentRenamingProcessor processor = (DocumentRenamingProcessor)instance;
                System.Threading.Tasks.Task task;
                PostSharp.Aspects.Internals.Arguments<int, string[], string[]> typedArguments = (PostSharp.Aspects.Internals.Arguments<int, string[], string[]>)arguments;
                // Arguments come out in the same order they were packed, and the core method's
                // task is returned as is.
                task = processor.OnFilesRenamedCoreAsync(typedArguments.Arg0, typedArguments.Arg1, typedArguments.Arg2);
                return task;
            }
        }
    }
}
