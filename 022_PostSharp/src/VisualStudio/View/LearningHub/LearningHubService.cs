/*
 * Decides, once per service instance, whether to show the learning hub tool window when a solution
 * opens, and shows it after a short delay. Initialization subscribes OnSolutionOpening to the
 * workspace, and each later solution opening starts OpenLearningToolWindowStateMachine. That state
 * machine reads the learning hub options and the licensing service, then may start
 * ShowLearningHubToolWindowAsync. That call routes through an interception aspect, which invokes
 * ShowLearningHubToolWindowCoreAsync via DelayedToolWindowShowBinding to wait five seconds and
 * show the window. Service properties resolve through import aspects and location bindings, while
 * the Immutable and Aggregatable aspect instances handle parent/child relationships and thread
 * awareness.
 */
namespace PostSharp.VisualStudio.View.LearningHub
{
	using System;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Threading.Tasks;
	using PostSharp.Aspects;
	using PostSharp.Aspects.Advices;
	using PostSharp.Aspects.Internals;
	using PostSharp.Constraints;
	using PostSharp.ImplementationDetails.AspectBindings;
	using PostSharp.Patterns.Model;
	using PostSharp.Patterns.Threading;
	using PostSharp.Reflection;
	using PostSharp.Settings;
	using PostSharp.Sdk.User;
	using PostSharp.VisualStudio.Package;
	using PostSharp.VisualStudio.Services;
	using PostSharp.VisualStudio.Services.Configuration;
	using PostSharp.VisualStudio.Services.Licencing;
	using PostSharp.VisualStudio.Services.Locator;
	
	/// <summary>
	/// Nearly all parent, child and thread-aware members are one-line forwards to immutableAspect
	/// or aggregatableAspect, and InitializeAspectsCore wires those aspects back to the members
	/// here. Changing a forward can therefore change which aspect handles the call.
	/// </summary>
	[Immutable]
	public sealed class LearningHubService : ILearningHubService, IAsyncInitializedService, IAttachable, IImmutable
	{
		/// <summary>
		/// Set only in OpenLearningToolWindowStateMachine.Advance, right after a show is started,
		/// and read there first. Once true, later solution openings on this instance skip both the
		/// licensing lookup and the window.
		/// </summary>
		private bool learningToolWindowOpenedOnce;
		
		/// <summary>
		/// Backing field for ToolWindowManager. Only GetToolWindowManager and SetToolWindowManager
		/// touch it, and the location binding calls those.
		/// </summary>
		private AsyncRef<ToolWindowManager> toolWindowManager;
		
		/// <summary>
		/// Backing field for PostSharpWorkspace, read and written through GetPostSharpWorkspace and
		/// SetPostSharpWorkspace.
		/// </summary>
		private IPostSharpWorkspace postSharpWorkspace;
		
		/// <summary>
		/// Backing field for LearningHubOptions, reached through its location binding's GetValue
		/// and SetValue.
		/// </summary>
		private AsyncRef<ILearningHubOptions> learningHubOptions;
		
		/// <summary>
		/// Backing field for LicensingService, reached through its location binding's GetValue and
		/// SetValue.
		/// </summary>
		private AsyncRef<ILicensingService> licensingService;
		
		/// <summary>
		/// Per-instance Immutable aspect created in InitializeAspectsCore. It is excluded from
		/// serialization, so it has to be recreated rather than restored.
		/// </summary>
		[NonSerialized]
		private ImmutableAttribute immutableAspect;
		
		/// <summary>
		/// Per-instance Aggregatable aspect. IAttachable, IAggregatable and most child-visit calls
		/// forward to it.
		/// </summary>
		[NonSerialized]
		private AggregatableAttribute aggregatableAspect;
		
		/// <summary>
		/// The getter does not read the field directly. It asks ToolWindowManagerImport for the
		/// value through the binding singleton, and that import may read or fill the field via
		/// GetToolWindowManager and SetToolWindowManager. The setter writes the field directly.
		/// </summary>
		private AsyncRef<ToolWindowManager> ToolWindowManager
		{
			get
			{
				AsyncRef<ToolWindowManager> value;
				// OnGetAsyncValue returns the value through an out parameter, so the getter
				// declares a local first and returns it.
				LearningHubServiceBindings.ToolWindowManagerImport.OnGetAsyncValue<ToolWindowManager>(this, ToolWindowManagerLocationBinding.singleton, out value);
				return value;
			}
			
			set { this.SetToolWindowManager(value); }
		}
		
		/// <summary>
		/// Unlike the other three imports, this one yields the workspace itself through OnGetValue
		/// rather than an AsyncRef. WhenInitializedAsync can therefore subscribe to it without
		/// awaiting.
		/// </summary>
		private IPostSharpWorkspace PostSharpWorkspace
		{
			get
			{
				IPostSharpWorkspace value;
				LearningHubServiceBindings.WorkspaceImport.OnGetValue<IPostSharpWorkspace>(this, PostSharpWorkspaceLocationBinding.singleton, out value);
				return value;
			}
			
			set { this.SetPostSharpWorkspace(value); }
		}
		
		/// <summary>
		/// Resolved through OptionsImport as an AsyncRef. Callers await GetValueAsync before
		/// reading OpenOnStartup.
		/// </summary>
		private AsyncRef<ILearningHubOptions> LearningHubOptions
		{
			get
			{
				AsyncRef<ILearningHubOptions> value;
				LearningHubServiceBindings.OptionsImport.OnGetAsyncValue<ILearningHubOptions>(this, LearningHubOptionsLocationBinding.singleton, out value);
				return value;
			}
			
			set { this.SetLearningHubOptions(value); }
		}
		
		/// <summary>
		/// Resolved through LicensingImport as an AsyncRef. It is awaited only when the window has
		/// not yet been opened in this instance.
		/// </summary>
		private AsyncRef<ILicensingService> LicensingService
		{
			get
			{
				AsyncRef<ILicensingService> value;
				LearningHubServiceBindings.LicensingImport.OnGetAsyncValue<ILicensingService>(this, LicensingServiceLocationBinding.singleton, out value);
				return value;
			}
			
			set { this.SetLicensingService(value); }
		}
		
		/// <summary>
		/// Subscribes and completes synchronously. Each call adds another subscription, so every
		/// solution opening runs OnSolutionOpening once per call made.
		/// </summary>
		Task IAsyncInitializedService.WhenInitializedAsync(CancellationToken cancellationToken)
		{
			// PostSharpWorkspace is read through the import getter here, so the workspace must be
			// resolvable when initialization runs.
			this.PostSharpWorkspace.SolutionOpening += this.OnSolutionOpening;
			return Task.CompletedTask;
		}
		
		/// <summary>
		/// Event handler that starts the open-check inside MonitorOne's entry/exit pair. Any
		/// exception is given to ExceptionHandlerOne, whose FlowBehavior decides whether it is
		/// swallowed or rethrown.
		/// </summary>
		private void OnSolutionOpening(object sender, EventArgs e)
		{
			try
			{
				MainThreadPerformanceMonitorAspect.State monitorState;
				
				// OnEntry runs outside the inner try, so OnExit is paired only with an entry that
				// succeeded.
				LearningHubServiceBindings.MonitorOne.OnEntry(out monitorState);
				try
				{
					// The returned Task is dropped. The handler returns as soon as the state
					// machine first yields, and failures inside it are recorded on that task.
					this.StartOpenLearningToolWindowAsync();
				}
				finally
				{
					LearningHubServiceBindings.MonitorOne.OnExit(ref monitorState, "OnSolutionOpening");
				}
			}
			catch (Exception exception)
			{
				// Only Method and Exception are filled in. The instance and arguments passed to
				// the handler are null.
				MethodExecutionArgs args = new MethodExecutionArgs(null, null);
				args.Method = LearningHubServiceBindings.SolutionOpeningMethod;
				args.Exception = exception;
				
				LearningHubServiceBindings.ExceptionHandlerOne.OnException(args);
				
				// Continue and Return both clear the exception and return normally. ThrowException
				// throws args.Exception, which the handler may have replaced, and this starts a
				// new stack trace. Any other behavior rethrows the original with its stack intact.
				switch (args.FlowBehavior)
				{
					case FlowBehavior.Continue:
					case FlowBehavior.Return:
						args.Exception = null;
						return;
						
					case FlowBehavior.ThrowException:
						throw args.Exception;
						
					default:
						throw;
				}
			}
		}
		
		/// <summary>
		/// Starts the open-check state machine. builder.Start runs MoveNext synchronously up to the
		/// first incomplete await, and stateIndex -1 means running or not yet suspended.
		/// </summary>
		[AsyncStateMachine(typeof(OpenLearningToolWindowStateMachine))]
		public Task StartOpenLearningToolWindowAsync()
		{
			OpenLearningToolWindowStateMachine stateMachine = default;
			
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.owner = this;
			stateMachine.stateIndex = -1;
			stateMachine.builder.Start(ref stateMachine);
			
			return stateMachine.builder.Task;
		}
		
		/// <summary>
		/// Does not show the window itself. It packages the call into
		/// AsyncMethodInterceptionArgsImpl and lets IdleVsDispatch run it, which eventually reaches
		/// ShowLearningHubToolWindowCoreAsync through DelayedToolWindowShowBinding.InvokeAsync.
		/// </summary>
		[AsyncStateMachine(typeof(ShowLearningHubInterceptionStateMachine))]
		private Task ShowLearningHubToolWindowAsync()
		{
			ShowLearningHubInterceptionStateMachine stateMachine = new ShowLearningHubInterceptionStateMachine();
			
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.stateIndex = -1;
			
			// Arguments.Empty matches the parameterless method, and the args also carry this
			// instance for the binding to cast back.
			AsyncMethodInterceptionArgsImpl args = new AsyncMethodInterceptionArgsImpl(this, Arguments.Empty);
			args.DeclarationIdentifier = new DeclarationIdentifier(-5680907140232904693L);
			args.Method = LearningHubServiceBindings.ShowToolWindowMethod;
			// TypedBinding is the only link from the interception to the real body. Without it the
			// dispatch has nothing to invoke.
			args.TypedBinding = DelayedToolWindowShowBinding.singleton;
			
			stateMachine.aspectArgs = args;
			stateMachine.oldBinding = null;
			stateMachine.instance = this;
			stateMachine.builder.Start(ref stateMachine);
			
			return stateMachine.builder.Task;
		}
		
		/// <summary>Asynchronously hides the learning hub tool window.</summary>
		/// <returns>a <see cref="Task"/> representing the asynchronous operation.</returns>
		public async Task HideAsync()
		{
			// Resolves the tool window manager, cancellable by ApplicationClosingCancellation,
			// then hides the window. There is no delay and no dispatch, and
			// learningToolWindowOpenedOnce is left unchanged.
			await (await this.ToolWindowManager.GetValueAsync(ApplicationClosingCancellation.Token)).HideToolWindowAsync<LearningHubToolWindow>();
		}
		
		/// <summary>
		/// Handed to immutableAspect as VisitChildrenMethod, so child visits made by the Immutable
		/// aspect end up in the Aggregatable aspect.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		protected bool VisitChildrenCore(ChildVisitor visitor, ChildVisitorOptions options, object state)
		{
			return this.aggregatableAspect.VisitChildrenCore(visitor, options, state);
		}
		
		/// <summary>
		/// Given to aggregatableAspect as OnChildDetachedMethod, so that aspect's detach
		/// notifications loop back through this method to itself.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		protected void OnChildDetached(object child, ChildInfo childInfo)
		{
			this.aggregatableAspect.OnChildDetached(child, childInfo);
		}
		
		/// <summary>
		/// Detach goes straight to aggregatable, but attach goes to immutable first. Immutable then
		/// continues through OnChildAttachedBaseMethod, which is BaseOnChildAttached, into
		/// aggregatable.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		protected void OnChildAttached(object child, ChildInfo childInfo)
		{
			this.immutableAspect.OnChildAttached(child, childInfo);
		}
		
		/// <summary>
		/// Given to aggregatableAspect as OnAncestorChangedMethod, and it forwards back to that
		/// same aspect.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		protected void OnAncestorChanged(AncestorChangedEventArgs args)
		{
			this.aggregatableAspect.OnAncestorChanged(args);
		}
		
		/// <summary>
		/// Goes to immutable first. Immutable's OnParentChangedMethod is BaseOnParentChanged, which
		/// completes the chain in aggregatable.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		protected void OnParentChanged()
		{
			this.immutableAspect.OnParentChanged();
		}
		
		/// <summary>
		/// Given to aggregatableAspect as VisitChildrenVirtualMethod, and it also backs the
		/// IAggregatable.VisitChildren forward below.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		protected bool VisitChildren(ChildVisitor visitor, ChildVisitorOptions options, object state)
		{
			return this.aggregatableAspect.VisitChildren(visitor, options, state);
		}
		
		/// <summary>
		/// Given to aggregatableAspect as __GetCanonicalAggregatableAttributeMethod, so the
		/// canonical attribute is resolved through this instance.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		[Internal(AttributeId = 978884380863492592L)]
		protected AggregatableAttribute __GetCanonicalAggregatableAttribute()
		{
			return this.aggregatableAspect.__GetCanonicalAggregatableAttribute();
		}
		
		/// <summary>
		/// Attaching and detaching from a parent is handled entirely by the Aggregatable aspect,
		/// and the boolean result is passed through unchanged.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		bool IAttachable.AttachToParent(RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState)
		{
			return ((IAttachable)this.aggregatableAspect).AttachToParent(relationshipInfo, attacher, attacherState);
		}
		
		[DebuggerAspectGeneratedCode]
		bool IAttachable.DetachFromParent()
		{
			return ((IAttachable)this.aggregatableAspect).DetachFromParent();
		}
		
		[DebuggerAspectGeneratedCode]
		void IAttachable.OnDeserialization(object caller)
		{
			((IAttachable)this.aggregatableAspect).OnDeserialization(caller);
		}
		
		/// <summary>
		/// Parent and ParentRelationship are read from the Aggregatable aspect, so they reflect
		/// whatever AttachToParent recorded there.
		/// </summary>
		object IAggregatable.Parent
		{
			[DebuggerAspectGeneratedCode]
			get
			{
				return ((IAggregatable)this.aggregatableAspect).Parent;
			}
		}
		
		/// <summary>
		/// ParentChanged and AncestorChanged subscriptions are stored on the Aggregatable aspect,
		/// not on this object.
		/// </summary>
		event EventHandler IAggregatable.ParentChanged
		{
			[DebuggerAspectGeneratedCode]
			add
			{
				((IAggregatable)this.aggregatableAspect).ParentChanged += value;
			}
			
			[DebuggerAspectGeneratedCode]
			remove
			{
				((IAggregatable)this.aggregatableAspect).ParentChanged -= value;
			}
		}
		
		event EventHandler<AncestorChangedEventArgs> IAggregatable.AncestorChanged
		{
			[DebuggerAspectGeneratedCode]
			add
			{
				((IAggregatable)this.aggregatableAspect).AncestorChanged += value;
			}
			
			[DebuggerAspectGeneratedCode]
			remove
			{
				((IAggregatable)this.aggregatableAspect).AncestorChanged -= value;
			}
		}
		
		RelationshipKind IAggregatable.ParentRelationship
		{
			[DebuggerAspectGeneratedCode]
			get
			{
				return ((IAggregatable)this.aggregatableAspect).ParentRelationship;
			}
		}
		
		/// <summary>
		/// Optional parameters are passed through as given to the aspect's VisitChildren.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		bool IAggregatable.VisitChildren(ChildVisitor visitor, [Optional] ChildVisitorOptions options, [Optional] object state)
		{
			return ((IAggregatable)this.aggregatableAspect).VisitChildren(visitor, options, state);
		}
		
		/// <summary>
		/// Given to immutableAspect as __GetThreadAwareImplMethod, so it forwards back to that same
		/// aspect.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		[Internal(AttributeId = -9126100456100678201L)]
		protected ThreadAwareAttribute __GetThreadAwareImpl()
		{
			return this.immutableAspect.__GetThreadAwareImpl();
		}
		
		/// <summary>
		/// The step Immutable calls after its own attach handling. It hands the child to the
		/// Aggregatable aspect.
		/// </summary>
		private void BaseOnChildAttached(object child, ChildInfo childInfo)
		{
			this.aggregatableAspect.OnChildAttached(child, childInfo);
		}
		
		/// <summary>
		/// The step Immutable calls for parent changes. It hands the notification to the
		/// Aggregatable aspect.
		/// </summary>
		private void BaseOnParentChanged()
		{
			this.aggregatableAspect.OnParentChanged();
		}
		
		/// <summary>
		/// Thread-aware state belongs to the Immutable aspect. Both the controller change and the
		/// ConcurrencyController getter forward to it.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		void IThreadAware.OnParentControllerChanged(IConcurrencyController parentController)
		{
			((IThreadAware)this.immutableAspect).OnParentControllerChanged(parentController);
		}
		
		IConcurrencyController IThreadAware.ConcurrencyController
		{
			[DebuggerAspectGeneratedCode]
			get
			{
				return ((IThreadAware)this.immutableAspect).ConcurrencyController;
			}
		}
		
		/// <summary>
		/// Plain field accessors used only by the location bindings. The import aspects read and
		/// write storage through these rather than through the properties, whose getters call the
		/// imports.
		/// </summary>
		private AsyncRef<ToolWindowManager> GetToolWindowManager()
		{
			return this.toolWindowManager;
		}
		
		private void SetToolWindowManager(AsyncRef<ToolWindowManager> value)
		{
			this.toolWindowManager = value;
		}
		
		private IPostSharpWorkspace GetPostSharpWorkspace()
		{
			return this.postSharpWorkspace;
		}
		
		private void SetPostSharpWorkspace(IPostSharpWorkspace value)
		{
			this.postSharpWorkspace = value;
		}
		
		private AsyncRef<ILearningHubOptions> GetLearningHubOptions()
		{
			return this.learningHubOptions;
		}
		
		private void SetLearningHubOptions(AsyncRef<ILearningHubOptions> value)
		{
			this.learningHubOptions = value;
		}
		
		private AsyncRef<ILicensingService> GetLicensingService()
		{
			return this.licensingService;
		}
		
		private void SetLicensingService(AsyncRef<ILicensingService> value)
		{
			this.licensingService = value;
		}
		
		/// <summary>
		/// The real show logic: waits five seconds, resolves the tool window manager, then shows
		/// LearningHubToolWindow. It is reached only through
		/// DelayedToolWindowShowBinding.InvokeAsync.
		/// </summary>
		[AsyncStateMachine(typeof(DelayedToolWindowShowStateMachine))]
		private Task ShowLearningHubToolWindowCoreAsync()
		{
			DelayedToolWindowShowStateMachine stateMachine = default;
			
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.owner = this;
			stateMachine.stateIndex = -1;
			stateMachine.builder.Start(ref stateMachine);
			
			return stateMachine.builder.Task;
		}
		
		/// <summary>
		/// Public path for manual aspect setup. It runs the same wiring as the constructor, but
		/// with AspectInitializationReason.Manual.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		protected void InitializeAspects()
		{
			this.InitializeAspectsCore(AspectInitializationReason.Manual);
		}
		
		/// <summary>
		/// Creates and wires aggregatable first, then immutable, whose callbacks route into
		/// aggregatable. OnAspectsInitialized runs for both only after both fields are assigned,
		/// aggregatable before immutable.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		private void InitializeAspectsCore(AspectInitializationReason reason)
		{
			// CreateInstance is called on the shared binding aspect with AdviceArgs(this), giving
			// this instance its own aspect object.
			this.aggregatableAspect = (AggregatableAttribute)LearningHubServiceBindings.AggregationAspect.CreateInstance(new AdviceArgs(this));
			this.aggregatableAspect.VisitChildrenVirtualMethod = new Func<ChildVisitor, ChildVisitorOptions, object, bool>(this.VisitChildren);
			this.aggregatableAspect.OnChildAttachedMethod = new Action<object, ChildInfo>(this.OnChildAttached);
			this.aggregatableAspect.OnChildDetachedMethod = new Action<object, ChildInfo>(this.OnChildDetached);
			this.aggregatableAspect.__GetCanonicalAggregatableAttributeMethod = new Func<AggregatableAttribute>(this.__GetCanonicalAggregatableAttribute);
			this.aggregatableAspect.OnParentChangedMethod = new Action(this.OnParentChanged);
			this.aggregatableAspect.OnAncestorChangedMethod = new Action<AncestorChangedEventArgs>(this.OnAncestorChanged);
			this.aggregatableAspect.RuntimeInitializeInstance();
			// The parameterless and reason-taking RuntimeInitializeInstance overloads are both
			// called, in this order.
			this.aggregatableAspect.RuntimeInitializeInstance(reason);
			this.immutableAspect = (ImmutableAttribute)LearningHubServiceBindings.ImmutableAspect.CreateInstance(new AdviceArgs(this));
			this.immutableAspect.VisitChildrenMethod = new Func<ChildVisitor, ChildVisitorOptions, object, bool>(this.VisitChildrenCore);
			this.immutableAspect.OnParentChangedMethod = new Action(this.BaseOnParentChanged);
			this.immutableAspect.__GetThreadAwareImplMethod = new Func<ThreadAwareAttribute>(this.__GetThreadAwareImpl);
			// The finalize hook is an empty delegate, so no base finalize step runs.
			this.immutableAspect.BaseFinalizeMethod = new Action(() => { });
			this.immutableAspect.OnChildAttachedBaseMethod = new Action<object, ChildInfo>(this.BaseOnChildAttached);
			((ReadOnlyThreadAwareAttribute)this.immutableAspect).RuntimeInitializeInstance();
			this.immutableAspect.InitializeAspectInstance(reason);
			this.aggregatableAspect.OnAspectsInitialized(reason);
			this.immutableAspect.OnAspectsInitialized(reason);
		}
		
		/// <summary>
		/// base.MemberwiseClone copies the fields, so the clone would start with the original's
		/// aspect references. Reinitializing gives it fresh aspects, and OnCloned then copies
		/// aspect state from the source's aspects.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		protected object MemberwiseClone()
		{
			LearningHubService clone = (LearningHubService)base.MemberwiseClone();
			
			clone.InitializeAspectsCore(AspectInitializationReason.Clone);
			clone.aggregatableAspect.OnCloned(this.aggregatableAspect);
			clone.immutableAspect.OnCloned(this.immutableAspect);
			
			return clone;
		}
		
		/// <summary>
		/// Notifies aggregatable first, then immutable, that construction has finished.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		protected void OnInstanceConstructed()
		{
			this.aggregatableAspect.OnInstanceConstructed();
			this.immutableAspect.OnInstanceConstructed();
		}
		
		[DebuggerAspectGeneratedCode]
		static LearningHubService()
		{
			LearningHubServiceBindings.Initialize();
		}
		
		/// <summary>
		/// Assigns the shared binding aspects when the fields are still null, then runs full aspect
		/// initialization, which replaces them with per-instance aspects.
		/// </summary>
		protected LearningHubService(ConstructorDepth __depth)
		{
			if (this.aggregatableAspect == null)
			{
				this.aggregatableAspect = LearningHubServiceBindings.AggregationAspect;
			}
			
			if (this.immutableAspect == null)
			{
				this.immutableAspect = LearningHubServiceBindings.ImmutableAspect;
			}
			
			this.InitializeAspectsCore(AspectInitializationReason.Constructor);
			
			// OnInstanceConstructed runs only when __depth reports zero.
			if (__depth.IsZero)
			{
				this.OnInstanceConstructed();
			}
		}
		
		/// <summary>
		/// States: -1 is running, 0, 1 and 2 are waiting on the delay, manager and show awaiters,
		/// and -2 is done. MoveNext wraps Advance in MonitorTwo's entry, resume, yield and exit
		/// calls plus ExceptionHandlerTwo.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct DelayedToolWindowShowStateMachine : IAsyncStateMachine
		{
			public int stateIndex;
			
			public AsyncTaskMethodBuilder builder;
			
			public LearningHubService owner;
			
			private TaskAwaiter delayAwaiter;
			
			private TaskAwaiter<ToolWindowManager> managerAwaiter;
			
			private TaskAwaiter<LearningHubToolWindow> showAwaiter;
			
			private MethodExecutionArgs exceptionArgs;
			
			private MethodBase method;
			
			/// <summary>
			/// Distinguishes the first MoveNext, which calls OnEntry, from resumptions, which call
			/// OnResume. It lives in the struct so it survives between awaits.
			/// </summary>
			private bool entered;
			
			private MainThreadPerformanceMonitorAspect.State monitorState;
			
			void IAsyncStateMachine.MoveNext()
			{
				// Locals receive the pending awaiter from Advance so that AwaitUnsafeOnCompleted
				// runs after the monitor and exception blocks have closed.
				TaskAwaiter delay = default;
				TaskAwaiter<ToolWindowManager> manager = default;
				TaskAwaiter<LearningHubToolWindow> show = default;
				bool finished = true;
				int pendingAwait = -1;
				
				try
				{
					try
					{
						if (!this.entered)
						{
							LearningHubServiceBindings.MonitorTwo.OnEntry(out this.monitorState);
							this.entered = true;
						}
						else
						{
							LearningHubServiceBindings.MonitorTwo.OnResume(ref this.monitorState);
						}
						
						try
						{
							finished = true;
							// Returns the index of the awaiter still pending, or -1 once the whole
							// body has finished.
							pendingAwait = this.Advance(ref delay, ref manager, ref show);
							
							if (pendingAwait >= 0)
							{
								finished = false;
								LearningHubServiceBindings.MonitorTwo.OnYield(ref this.monitorState);
							}
						}
						finally
						{
							// A yield calls OnYield and skips OnExit, so one monitor state spans
							// all resumptions. OnExit runs once, when the body ends or throws.
							if (finished)
							{
								// The reported name is the intercepted method's, not
								// ShowLearningHubToolWindowCoreAsync.
								LearningHubServiceBindings.MonitorTwo.OnExit(ref this.monitorState, "ShowLearningHubToolWindowAsync");
							}
						}
					}
					catch (Exception exception)
					{
						this.exceptionArgs = new MethodExecutionArgs(null, null);
						this.method = LearningHubServiceBindings.ShowToolWindowMethod;
						this.exceptionArgs.Method = this.method;
						this.exceptionArgs.Exception = exception;
						
						LearningHubServiceBindings.ExceptionHandlerTwo.OnException(this.exceptionArgs);
						
						switch (this.exceptionArgs.FlowBehavior)
						{
							// Swallowing resets finished and pendingAwait, so the method completes
							// with SetResult below instead of scheduling an await.
							case FlowBehavior.Continue:
							case FlowBehavior.Return:
								this.exceptionArgs.Exception = null;
								finished = true;
								pendingAwait = -1;
								break;
								
							case FlowBehavior.ThrowException:
								throw this.exceptionArgs.Exception;
								
							default:
								throw;
						}
					}
				}
				catch (Exception failure)
				{
					// Exceptions the handler rethrows fault the returned task. -2 marks the
					// machine as finished.
					this.stateIndex = -2;
					this.builder.SetException(failure);
					return;
				}
				
				// Schedules resumption on the awaiter Advance reported. When pendingAwait is -1
				// nothing is scheduled.
				switch (pendingAwait)
				{
					case 0:
						this.builder.AwaitUnsafeOnCompleted(ref delay, ref this);
						break;
						
					case 1:
						this.builder.AwaitUnsafeOnCompleted(ref manager, ref this);
						break;
						
					case 2:
						this.builder.AwaitUnsafeOnCompleted(ref show, ref this);
						break;
				}
				
				if (finished)
				{
					this.stateIndex = -2;
					this.builder.SetResult();
				}
			}
			
			/// <summary>
			/// Each of the three stages either restores the awaiter saved for its state or starts a
			/// new operation. For example, the first call starts the delay, sets stateIndex to 0
			/// and returns 0. The next call restores the delay awaiter, resets stateIndex to -1,
			/// observes the delay and moves on to the manager.
			/// </summary>
			private int Advance(ref TaskAwaiter delay, ref TaskAwaiter<ToolWindowManager> manager, ref TaskAwaiter<LearningHubToolWindow> show)
			{
				if (this.stateIndex == 0)
				{
					delay = this.delayAwaiter;
					this.delayAwaiter = default;
					this.stateIndex = -1;
				}
				else if (this.stateIndex != 1 && this.stateIndex != 2)
				{
					// Waits 5000 milliseconds. Cancelling the package's DisposalToken makes
					// GetResult throw, which ExceptionHandlerTwo then sees.
					delay = Task.Delay(5000, PostSharpPackage.Instance.DisposalToken).GetAwaiter();
					if (!delay.IsCompleted)
					{
						this.stateIndex = 0;
						this.delayAwaiter = delay;
						return 0;
					}
				}
				
				if (this.stateIndex == 1)
				{
					manager = this.managerAwaiter;
					this.managerAwaiter = default;
					this.stateIndex = -1;
				}
				else if (this.stateIndex != 2)
				{
					// Observes the delay, rethrowing cancellation, before the manager is
					// requested.
					delay.GetResult();
					
					manager = this.owner.ToolWindowManager.GetValueAsync(ApplicationClosingCancellation.Token).GetAwaiter();
					if (!manager.IsCompleted)
					{
						this.stateIndex = 1;
						this.managerAwaiter = manager;
						return 1;
					}
				}
				
				if (this.stateIndex == 2)
				{
					show = this.showAwaiter;
					this.showAwaiter = default;
					this.stateIndex = -1;
				}
				else
				{
					// On resumption at state 2 this branch is skipped, and manager's result is not
					// read again.
					show = manager.GetResult().ShowToolWindowAsync<LearningHubToolWindow>().GetAwaiter();
					if (!show.IsCompleted)
					{
						this.stateIndex = 2;
						this.showAwaiter = show;
						return 2;
					}
				}
				
				// Propagates any show failure. The returned window is discarded.
				show.GetResult();
				return -1;
			}
			
			/// <summary>
			/// Forwards to the builder, which keeps its reference to the boxed copy of this struct.
			/// </summary>
			[System.Diagnostics.DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				this.builder.SetStateMachine(stateMachine);
			}
		}
		
		/// <summary>
		/// States: -1 is running, 0 is waiting for options, 1 is waiting for the licensing service,
		/// and -2 is done. ProfileAspect entry, resume, yield and exit calls bracket each MoveNext.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct OpenLearningToolWindowStateMachine : IAsyncStateMachine
		{
			public int stateIndex;
			
			public AsyncTaskMethodBuilder builder;
			
			public LearningHubService owner;
			
			/// <summary>
			/// Holds the options across the licensing await so the final decision can read
			/// OpenOnStartup. It is cleared on completion and on failure.
			/// </summary>
			private ILearningHubOptions learningHubOptions;
			
			private TaskAwaiter<ILearningHubOptions> optionsAwaiter;
			
			private TaskAwaiter<ILicensingService> licensingAwaiter;
			
			private bool entered;
			
			/// <summary>
			/// Created on first entry and reused for every OnResume, OnYield and OnExit, so the
			/// aspect sees a single execution.
			/// </summary>
			private MethodExecutionArgs executionArgs;
			
			void IAsyncStateMachine.MoveNext()
			{
				TaskAwaiter<ILearningHubOptions> options = default;
				TaskAwaiter<ILicensingService> licensing = default;
				bool finished = true;
				int pendingAwait = -1;
				
				// There is no exception handler aspect here. Any failure goes straight to
				// SetException.
				try
				{
					if (!this.entered)
					{
						this.executionArgs = new MethodExecutionArgs(null, null);
						LearningHubServiceBindings.ProfileAspect.OnEntry(this.executionArgs);
						this.entered = true;
					}
					else
					{
						LearningHubServiceBindings.ProfileAspect.OnResume(this.executionArgs);
					}
					
					try
					{
						finished = true;
						pendingAwait = this.Advance(ref options, ref licensing);
						
						if (pendingAwait >= 0)
						{
							finished = false;
							LearningHubServiceBindings.ProfileAspect.OnYield(this.executionArgs);
						}
					}
					finally
					{
						if (finished)
						{
							LearningHubServiceBindings.ProfileAspect.OnExit(this.executionArgs);
						}
					}
				}
				catch (Exception exception)
				{
					this.stateIndex = -2;
					this.learningHubOptions = null;
					this.builder.SetException(exception);
					return;
				}
				
				switch (pendingAwait)
				{
					case 0:
						this.builder.AwaitUnsafeOnCompleted(ref options, ref this);
						break;
						
					case 1:
						this.builder.AwaitUnsafeOnCompleted(ref licensing, ref this);
						break;
				}
				
				if (finished)
				{
					this.stateIndex = -2;
					this.learningHubOptions = null;
					this.builder.SetResult();
				}
			}
			
			/// <summary>
			/// Resuming at state 1 skips straight to the decision. Otherwise the options are
			/// resolved first, then the once-only flag is checked, and only then is licensing
			/// requested.
			/// </summary>
			private int Advance(ref TaskAwaiter<ILearningHubOptions> options, ref TaskAwaiter<ILicensingService> licensing)
			{
				if (this.stateIndex == 1)
				{
					licensing = this.licensingAwaiter;
					this.licensingAwaiter = default;
					this.stateIndex = -1;
				}
				else
				{
					if (this.stateIndex == 0)
					{
						options = this.optionsAwaiter;
						this.optionsAwaiter = default;
						this.stateIndex = -1;
					}
					else
					{
						// Options are fetched before the opened-once check, so a resolution
						// failure still faults the task even when the window would be skipped.
						options = this.owner.LearningHubOptions.GetValueAsync(ApplicationClosingCancellation.Token).GetAwaiter();
						if (!options.IsCompleted)
						{
							this.stateIndex = 0;
							this.optionsAwaiter = options;
							return 0;
						}
					}
					
					this.learningHubOptions = options.GetResult();
					
					TraceUtility.TraceInformation("Solution opened. Checking if we should open the Learning toolbox.");
					
					// Returns -1 with no pending await. MoveNext then completes normally, and
					// licensing is never fetched.
					if (this.owner.learningToolWindowOpenedOnce)
					{
						TraceUtility.TraceInformation("Do not open the learning toolbox because it was already opened in this session.");
						return -1;
					}
					
					TraceUtility.TraceInformation("AutoDisplayLearnToolWindowUser={0}, licenseManager", UserSettings.AutoDisplayLearnToolWindowUser);
					
					licensing = this.owner.LicensingService.GetValueAsync(ApplicationClosingCancellation.Token).GetAwaiter();
					if (!licensing.IsCompleted)
					{
						this.stateIndex = 1;
						this.licensingAwaiter = licensing;
						return 1;
					}
				}
				
				ILicensingService licensingService = licensing.GetResult();
				
				// && binds tighter than ||, so the user setting alone is enough. For example, with
				// AutoDisplay false, OpenOnStartup true and IsEvaluationOpen false, nothing opens.
				// With AutoDisplay true it opens regardless of the other two.
				if (UserSettings.AutoDisplayLearnToolWindowUser || this.learningHubOptions.OpenOnStartup && licensingService.IsEvaluationOpen)
				{
					TraceUtility.TraceInformation("Opening the Learning Path tool window.");
					
					// Clearing the setting first means later decisions depend only on
					// OpenOnStartup and the evaluation state.
					UserSettings.AutoDisplayLearnToolWindowUser = false;
					
					// The show task is started but not awaited. The flag below is set as soon as
					// the show starts, whether or not the delayed show later succeeds.
					this.owner.ShowLearningHubToolWindowAsync();
					
					this.owner.learningToolWindowOpenedOnce = true;
				}
				
				return -1;
			}
			
			[System.Diagnostics.DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				this.builder.SetStateMachine(stateMachine);
			}
		}
		
		/// <summary>
		/// Gives ToolWindowManagerImport a LocationInfo and direct get/set access to the backing
		/// field. All four location bindings follow this pattern.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		private sealed class ToolWindowManagerLocationBinding : LocationBinding<AsyncRef<ToolWindowManager>>
		{
			public static ToolWindowManagerLocationBinding singleton;
			
			private static LocationInfo locationInfo;
			
			private ToolWindowManagerLocationBinding()
			{
			}
			
			static ToolWindowManagerLocationBinding()
			{
				// Finds the private property accessors by name and signature. Renaming a property
				// or changing its type changes what these lookups return.
				locationInfo = ReflectionHelper.GetLocation(typeof(LearningHubService), typeof(LearningHubService).GetMethod("get_ToolWindowManager", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] {}, null), typeof(LearningHubService).GetMethod("set_ToolWindowManager", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(AsyncRef<ToolWindowManager>) }, null));
				singleton = new ToolWindowManagerLocationBinding();
			}
			
			public override DeclarationIdentifier DeclarationIdentifier
			{
				get
				{
					return new DeclarationIdentifier(-5680907140232904704L);
				}
			}
			
			public override LocationInfo LocationInfo
			{
				get
				{
					return locationInfo;
				}
			}
			
			/// <summary>
			/// Reads and writes through the plain accessors, so the import never re-enters the
			/// property getter, which calls the import itself.
			/// </summary>
			public override AsyncRef<ToolWindowManager> GetValue(ref object instance, Arguments index, object aspectArgs)
			{
				return ((LearningHubService)instance).GetToolWindowManager();
			}
			
			public override void SetValue(ref object instance, Arguments index, AsyncRef<ToolWindowManager> value, object aspectArgs)
			{
				((LearningHubService)instance).SetToolWindowManager(value);
			}
		}
		
		/// <summary>
		/// Same pattern for the workspace field, using its non-AsyncRef type.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		private sealed class PostSharpWorkspaceLocationBinding : LocationBinding<IPostSharpWorkspace>
		{
			public static PostSharpWorkspaceLocationBinding singleton;
			
			private static LocationInfo locationInfo;
			
			private PostSharpWorkspaceLocationBinding()
			{
			}
			
			static PostSharpWorkspaceLocationBinding()
			{
				locationInfo = ReflectionHelper.GetLocation(typeof(LearningHubService), typeof(LearningHubService).GetMethod("get_PostSharpWorkspace", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] {}, null), typeof(LearningHubService).GetMethod("set_PostSharpWorkspace", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(IPostSharpWorkspace) }, null));
				singleton = new PostSharpWorkspaceLocationBinding();
			}
			
			public override DeclarationIdentifier DeclarationIdentifier
			{
				get
				{
					return new DeclarationIdentifier(-5680907140232904703L);
				}
			}
			
			public override LocationInfo LocationInfo
			{
				get
				{
					return locationInfo;
				}
			}
			
			public override IPostSharpWorkspace GetValue(ref object instance, Arguments index, object aspectArgs)
			{
				return ((LearningHubService)instance).GetPostSharpWorkspace();
			}
			
			public override void SetValue(ref object instance, Arguments index, IPostSharpWorkspace value, object aspectArgs)
			{
				((LearningHubService)instance).SetPostSharpWorkspace(value);
			}
		}
		
		/// <summary>
		/// Same pattern for the options field.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		private sealed class LearningHubOptionsLocationBinding : LocationBinding<AsyncRef<ILearningHubOptions>>
		{
			public static LearningHubOptionsLocationBinding singleton;
			
			private static LocationInfo locationInfo;
			
			private LearningHubOptionsLocationBinding()
			{
			}
			
			static LearningHubOptionsLocationBinding()
			{
				locationInfo = ReflectionHelper.GetLocation(typeof(LearningHubService), typeof(LearningHubService).GetMethod("get_LearningHubOptions", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] {}, null), typeof(LearningHubService).GetMethod("set_LearningHubOptions", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(AsyncRef<ILearningHubOptions>) }, null));
				singleton = new LearningHubOptionsLocationBinding();
			}
			
			public override DeclarationIdentifier DeclarationIdentifier
			{
				get
				{
					return new DeclarationIdentifier(-5680907140232904702L);
				}
			}
			
			public override LocationInfo LocationInfo
			{
				get
				{
					return locationInfo;
				}
			}
			
			public override AsyncRef<ILearningHubOptions> GetValue(ref object instance, Arguments index, object aspectArgs)
			{
				return ((LearningHubService)instance).GetLearningHubOptions();
			}
			
			public override void SetValue(ref object instance, Arguments index, AsyncRef<ILearningHubOptions> value, object aspectArgs)
			{
				((LearningHubService)instance).SetLearningHubOptions(value);
			}
		}
		
		/// <summary>
		/// Same pattern for the licensing field.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		private sealed class LicensingServiceLocationBinding : LocationBinding<AsyncRef<ILicensingService>>
		{
			public static LicensingServiceLocationBinding singleton;
			
			private static LocationInfo locationInfo;
			
			private LicensingServiceLocationBinding()
			{
			}
			
			static LicensingServiceLocationBinding()
			{
				locationInfo = ReflectionHelper.GetLocation(typeof(LearningHubService), typeof(LearningHubService).GetMethod("get_LicensingService", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] {}, null), typeof(LearningHubService).GetMethod("set_LicensingService", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(AsyncRef<ILicensingService>) }, null));
				singleton = new LicensingServiceLocationBinding();
			}
			
			public override DeclarationIdentifier DeclarationIdentifier
			{
				get
				{
					return new DeclarationIdentifier(-5680907140232904701L);
				}
			}
			
			public override LocationInfo LocationInfo
			{
				get
				{
					return locationInfo;
				}
			}
			
			public override AsyncRef<ILicensingService> GetValue(ref object instance, Arguments index, object aspectArgs)
			{
				return ((LearningHubService)instance).GetLicensingService();
			}
			
			public override void SetValue(ref object instance, Arguments index, AsyncRef<ILicensingService> value, object aspectArgs)
			{
				((LearningHubService)instance).SetLicensingService(value);
			}
		}
		
		/// <summary>
		/// Unlike the struct machines, this is a class, so the awaiter callback keeps the same
		/// object and SetStateMachine has nothing to store.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		private sealed class ShowLearningHubInterceptionStateMachine : IAsyncStateMachine
		{
			public int stateIndex;
			
			public AsyncTaskMethodBuilder builder;
			
			public object instance;
			
			public AsyncMethodInterceptionArgsImpl aspectArgs;
			
			public AsyncMethodBinding oldBinding;
			
			private TaskAwaiter dispatchAwaiter;
			
			void IAsyncStateMachine.MoveNext()
			{
				int state = this.stateIndex;
				
				try
				{
					TaskAwaiter awaiter;
					
					if (state != 0)
					{
						// IdleVsDispatch receives the args carrying DelayedToolWindowShowBinding,
						// which is how the delayed show body is eventually run.
						awaiter = LearningHubServiceBindings.IdleVsDispatch.OnInvokeAsync(this.aspectArgs).GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							this.stateIndex = 0;
							this.dispatchAwaiter = awaiter;
							
							// AwaitUnsafeOnCompleted takes the machine by ref, so the reference is
							// copied to a local first.
							ShowLearningHubInterceptionStateMachine stateMachine = this;
							this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
							return;
						}
					}
					else
					{
						awaiter = this.dispatchAwaiter;
						this.dispatchAwaiter = default;
						this.stateIndex = -1;
					}
					
					// Rethrows any failure from the dispatched call, and the catch below turns it
					// into a faulted task.
					awaiter.GetResult();
				}
				catch (Exception exception)
				{
					this.stateIndex = -2;
					this.builder.SetException(exception);
					return;
				}
				
				this.stateIndex = -2;
				this.builder.SetResult();
			}
			
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
			}
		}
		
		/// <summary>
		/// Bridges the interception to the real body. InvokeAsync casts the boxed instance back and
		/// calls ShowLearningHubToolWindowCoreAsync, ignoring the arguments and aspectArgs.
		/// </summary>
		[DebuggerAspectGeneratedCode]
		private sealed class DelayedToolWindowShowBinding : AsyncMethodBinding
		{
			private DelayedToolWindowShowBinding()
			{
			}
			
			public static DelayedToolWindowShowBinding singleton = new DelayedToolWindowShowBinding();
			
			public override Task InvokeAsync(ref object instance, Arguments arguments, object aspectArgs)
			{
				return ((LearningHubService)instance).ShowLearningHubToolWindowCoreAsync();
			}
		}
	}
}
