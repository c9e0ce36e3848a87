/*
 * Makes a class record its changes. At build time it picks the class's eligible instance methods
 * and stores one recording-scope setting per method. At runtime it sets up a recorder helper for
 * each instance and tracks whether that instance is initialized and constructed. Its entry and
 * exit advice then open and close recording scopes around calls, but only after construction and
 * only while a recorder is attached. Nested calls are tracked on a shared StackTrace that entry
 * pushes and exit pops. ProvideMethodContext decides which of the two advice pairs applies, and
 * the aspect also answers interface queries for the target object.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Constraints.Internals;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Model.TypeAdapters;
using PostSharp.Patterns.Recording.Operations;
using PostSharp.Patterns.Utilities;
using PostSharp.Reflection;
using PostSharp.Serialization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model.Common;

namespace PostSharp.Patterns.Recording
{
    [IntroduceInterface( typeof( IQueryInterface ), OverrideAction = InterfaceOverrideAction.Ignore, AncestorOverrideAction = InterfaceOverrideAction.Ignore )]

    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, "Tracing")]

    [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof( AggregatableAttribute ) )]
    [ProvideAspectRole( "ChangeTracking" )]        

    [MulticastAttributeUsage( MulticastTargets.Class, Inheritance = MulticastInheritance.Strict, AllowMultiple = false, TargetTypeAttributes = MulticastAttributes.UserGenerated )]
    [Metric("UsedFeatures", "PostSharp.Patterns.Recording.Recordable")]
    [IntroduceInterface( typeof( IRecordable ), OverrideAction = InterfaceOverrideAction.Ignore, AncestorOverrideAction = InterfaceOverrideAction.Ignore )]
    [PSerializable]
    public sealed partial class RecordableAttribute : InstanceLevelAspect, IRecordable, IRecordableController, IAspectProvider, IDynamicInterfaceImplementation, IQueryInterface
    {
        #region Fields and properties

        /// <summary>
        /// Created in RuntimeInitializeInstance and not serialized, so HasRecorder and the Recorder
        /// property only work after runtime initialization has run on the instance.
        /// </summary>
        [PNonSerialized]
        private RecordableImpl impl;

        /// <summary>
        /// Starts at Uninitialized, the byte default 0. It moves to Initialized in
        /// RuntimeInitializeInstance and to Constructed in OnInstanceConstructed. OnMethodEntryCore
        /// ignores every call until the value is Constructed, so methods called during construction
        /// open no scope.
        /// </summary>
        [PNonSerialized]
        private InitializationStatus initializationStatus;

        /// <summary>
        /// Gets or sets a value indicating whether newly created instances should automatically record all changes.
        /// </summary>
        public bool AutoRecord { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether <see cref="MethodExecutionArgs"/> should be available to <see cref="RecordingScopeAttribute"/> 
        /// and also whether section coordinates (file name and line number) should be extracted.
        /// </summary>
        public bool ProvideMethodContext { get; set; }

        /// <summary>
        /// Gets a value indicating whether the <see cref="RuntimeInitializeInstance"/> method has been called.
        /// </summary>
        InitializationStatus IRecordableController.InitializationStatus => this.initializationStatus;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RecordableAttribute"/> class with default values.
        /// </summary>
        public RecordableAttribute()
        {
            // AutoRecord defaults to true. GetOptions turns it into the
            // RecordableOptions.AutoRecord flag that is passed to RecordableImpl.
            this.AutoRecord = true;
        }

        #endregion

        #region Lifecycle

        /// <summary>
        /// Method invoked at runtime to initialize the current aspect instance.
        /// </summary>
        /// <param name="reason">Reason of the initialization. This argument can be determined at development time
        /// when we can afford a performance penalty of reflection.</param>
        [InitializeAspectInstanceAdvice]
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        public void RuntimeInitializeInstance( AspectInitializationReason reason )
        {
            // The instance is cached as IRecordable so that entry and exit advice can read the
            // Recorder through the instance on every call without casting each time.
            this.instanceAsRecordable = (IRecordable)this.Instance;

            // Dynamically advisable collections are advised with the same options before the
            // RecordableImpl is built; any other object skips this step.
            var dynamicallyAdvisableInstance = this.Instance as IDynamicallyAdvisableCollection;
            bool isCollection = dynamicallyAdvisableInstance != null;
            var options = this.GetOptions();
            if (isCollection)
            {
                RecordableImpl.Advice( dynamicallyAdvisableInstance, options );
            }

            // The impl is created after any collection advice, and the options come from
            // AutoRecord.
            this.impl = new RecordableImpl( this.Instance, options );

            // Initialized is not enough for scope handling. When reason is Constructor, the status
            // only reaches Constructed when the OnInstanceConstructed advice runs later.
            this.initializationStatus = InitializationStatus.Initialized;

            // If RuntimeInitializeInstance was called after the constructor, this means that the object has been constructed.
            if ( reason != AspectInitializationReason.Constructor )
            {
                // For any reason other than Constructor, no constructor advice follows, so the
                // instance is marked Constructed right away.
                this.OnInstanceConstructed();
            }
        }

        /// <summary>
        /// Method invoked at compile time to validate that the current aspect instance has been correctly applied.
        /// </summary>
        /// <param name="type">Type being validated.</param>
        public override bool CompileTimeValidate(Type type)
        {
            // Uses the same selection as the pointcuts. The first selected method compiled as a
            // state machine emits error DOM026 and fails validation, so at most one such error is
            // reported per type.
            foreach (MethodInfo method in SelectMethodsCore(type) )
            {
                if ( method.GetStateMachineKind() != StateMachineKind.None )
                {
                    ModelMessageSource.Instance.Write(method, SeverityType.Error, "DOM026", method.Name);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Method invoked at compile time to initialize the current aspect instance.
        /// </summary>
        /// <param name="type">Type to which the current instance of aspect is applied.</param>
        /// <param name="aspectInfo">A reference to an <see cref="AspectInfo"/> that gives more information about the aspect.</param>
        public override void CompileTimeInitialize(Type type, AspectInfo aspectInfo)
        {
            // The assembly of the target type is scanned by TypeAnalyzer before the methods' scope
            // settings are read.
            TypeAnalyzer.Instance.ScanAssembly(type.GetAssembly());

            // The builder maps each method's declaration identifier to its RecordingScopeInfo. At
            // runtime, OnMethodEntryCore indexes the resulting array with
            // DeclarationIdentifier.MemberIndex.
            DeclarationIdentifierArrayBuilder<RecordingScopeInfo> builder = new DeclarationIdentifierArrayBuilder<RecordingScopeInfo>();

            // SelectMethodsCore is used whatever ProvideMethodContext says, so methods reached by
            // either pointcut have an entry.
            foreach (MethodInfo method in SelectMethodsCore( type ))
            {
                RecordingScopeInfo recordingScopeInfo = GetRecordingScopeInfo(method);
                builder.Add( method, recordingScopeInfo );
            }

            this.recordingScopeInfos = builder.ToArray();
        }

        /// <summary>
        /// Starts from RecordableOptions.Default and ORs in AutoRecord only when the property is
        /// true. For example, AutoRecord = false yields plain Default.
        /// </summary>
        private RecordableOptions GetOptions()
        {
            RecordableOptions options = RecordableOptions.Default;

            if (this.AutoRecord)
            {
                options |= RecordableOptions.AutoRecord;
            }

            return options;
        }

        /// <summary>
        /// Only the first RecordingScopeAttribute found on the method or its property is used. With
        /// no attribute, the option is Default and the name is null, so OnMethodEntryCore later
        /// describes the operation by the method execution itself.
        /// </summary>
        private static RecordingScopeInfo GetRecordingScopeInfo( MethodInfo method )
        {
            RecordingScopeOption option = RecordingScopeOption.Default;
            string name = null;
            IList<RecordingScopeAttribute> attributes = method.GetCustomAttributesFromMethodOrProperty<RecordingScopeAttribute>();
            if (attributes.Count > 0)
            {
                option = attributes[0].Option;
                name = attributes[0].Name;
            }

            return new RecordingScopeInfo(option, name, method.Name);
        }

        #endregion

        #region Aspect methods

        /// <summary>
        /// Advice executed at the beginning of the constructor of the advised class.
        /// </summary>
        [OnInstanceConstructedAdvice]
        [EditorBrowsable( EditorBrowsableState.Never )]
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        public void OnInstanceConstructed()
        {
            // Reaching Constructed is what lets OnMethodEntryCore start opening scopes for this
            // instance.
            this.initializationStatus = InitializationStatus.Constructed;
        }

        /// <summary>
        /// Introduced as a virtual protected member that must override any existing one. The
        /// imported base OnChildAttached runs first. Then, if the relationship propagates
        /// behaviors, the child is attached to this object's recorder (and its items too when
        /// PropagateBehaviorsToItems is set), but only if a recorder exists. Without propagation,
        /// an IRecordable child is rejected with InvalidOperationException.
        /// </summary>
        [IntroduceMember(IsVirtual = true, OverrideAction = MemberOverrideAction.OverrideOrFail, Visibility = Visibility.Family, LinesOfCodeAvoided = 0)]

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]  
        public void OnChildAttached(object child, ChildInfo childInfo)
        {
            if (this.OnChildAttachedMethod != null)
            {
                this.OnChildAttachedMethod(child, childInfo);
            }

            if (childInfo.RelationshipInfo.PropagateBehaviors)
            {
                Recorder recorder = this.GetRealRecorder();

                if (recorder != null)
                {
                    recorder.Attach(child, childInfo.RelationshipInfo.PropagateBehaviorsToItems);
                }
            }
            else if (child is IRecordable)
            {
                throw new InvalidOperationException("It is not allowed to attach a IRecordable object as a Child with PropagateBehaviors = false.");
            }
        }


        /// <summary>
        /// Skip keeps these members out of SelectMethodsCore's selection, so reading or setting the
        /// recorder never opens a recording scope of its own.
        /// </summary>
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        [RecordingScope(RecordingScopeOption.Skip)]
        bool IRecordable.HasRecorder(bool autoAttach)
        {
            return this.impl.HasRecorder(autoAttach);
        }

        Recorder IRecordable.Recorder
        {
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
            [RecordingScope(RecordingScopeOption.Skip)]
            get 
            { 
                return this.impl.Recorder; 
            }
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
            [RecordingScope(RecordingScopeOption.Skip)]
            set { this.impl.Recorder = value; }
        }

        /// <summary>
        /// Advice enforcing recording scopes.
        /// </summary>
        /// <param name="args">Method execution advice arguments.</param>
        [OnMethodEntryAdvice(LinesOfCodeAvoided = 1,
            Description = "Defines scope of recorded operation.",
            SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
        [MethodPointcut("SelectMethods")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        [MethodExecutionAdviceOptimization(
             MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior |
             MethodExecutionAdviceOptimizations.IgnoreSetArguments |
             MethodExecutionAdviceOptimizations.IgnoreGetInstance |
             MethodExecutionAdviceOptimizations.IgnoreSetInstance |
             MethodExecutionAdviceOptimizations.IgnoreGetException |
             MethodExecutionAdviceOptimizations.IgnoreGetReturnValue |
             MethodExecutionAdviceOptimizations.IgnoreSetReturnValue |
             MethodExecutionAdviceOptimizations.IgnoreGetMethodExecutionTag |
             MethodExecutionAdviceOptimizations.IgnoreGetYieldValue |
             MethodExecutionAdviceOptimizations.IgnoreSetYieldValue
             )]
        public void OnMethodEntry(MethodExecutionArgs args)
        {
            // Whatever the core returns becomes the MethodExecutionTag, which the master-linked
            // OnMethodExit receives back. Null means exit does nothing.
            args.MethodExecutionTag = this.OnMethodEntryCore(args.DeclarationIdentifier, (MethodInfo)args.Method, args.Arguments);
        }

        /// <summary>
        /// Advice enforcing recording scopes.
        /// </summary>
        /// <param name="args">Method execution advice arguments.</param>
        [OnMethodEntryAdvice(LinesOfCodeAvoided = 1,
            Description = "Defines scope of recorded operation.",
            SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
        [MethodPointcut("SelectMethodsNoContext")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        [MethodExecutionAdviceOptimization(
             MethodExecutionAdviceOptimizations.IgnoreGetMethod | 
             MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior | 
             MethodExecutionAdviceOptimizations.IgnoreGetArguments | 
             MethodExecutionAdviceOptimizations.IgnoreSetArguments | 
             MethodExecutionAdviceOptimizations.IgnoreGetInstance |
             MethodExecutionAdviceOptimizations.IgnoreSetInstance |
             MethodExecutionAdviceOptimizations.IgnoreGetException |
             MethodExecutionAdviceOptimizations.IgnoreGetReturnValue |
             MethodExecutionAdviceOptimizations.IgnoreSetReturnValue |
             MethodExecutionAdviceOptimizations.IgnoreGetMethodExecutionTag |
             MethodExecutionAdviceOptimizations.IgnoreGetYieldValue |
             MethodExecutionAdviceOptimizations.IgnoreSetYieldValue
             )]
        public void OnMethodEntryNoContext(MethodExecutionArgs args)
        {
            // Without method context, no MethodInfo or Arguments are passed. Any
            // MethodExecutionOperationDescriptor built for these methods then gets null method and
            // arguments and only the stored method name.
            args.MethodExecutionTag = this.OnMethodEntryCore(args.DeclarationIdentifier, null, null);
        }

        /// <summary>
        /// Returns null when the instance is not yet Constructed or has no recorder. Returns the
        /// opened RecordingScope for Atomic methods. Otherwise returns a State whose Scope is set
        /// only when a new implicit scope was started. Every non-null return is paired with a
        /// StackTrace push that OnMethodExitCore pops.
        /// </summary>
        private object OnMethodEntryCore( DeclarationIdentifier declarationIdentifier, MethodInfo method, Arguments arguments )
        {
            if (this.initializationStatus != InitializationStatus.Constructed)
            {
                return null;
            }

            // MemberIndex lines up with the array built in CompileTimeInitialize from the same
            // method selection.
            RecordingScopeInfo info = this.recordingScopeInfos[declarationIdentifier.MemberIndex];
            
            if ( this.instanceAsRecordable.Recorder == null )
            {
                if ( info.RecordingScopeOption == RecordingScopeOption.Atomic )
                {
                    // An Atomic method on an object with no recorder cannot proceed, so the call
                    // fails before the method body runs.
                    throw new InvalidOperationException("Cannot execute an atomic operation when the object is not attached to a recorder.");
                }

                return null;
            }

            object returnValue;

            // Top of the stack is the instance pushed by the nearest enclosing advised call. It is
            // null-equivalent here when that entry is absent or not IRecordable.
            IRecordable callerObject = StackTrace.StackPeek() as IRecordable;
            IOperationDescriptor operationDescriptor;
            // An explicit operation name from the RecordingScopeAttribute takes precedence. Only
            // an empty or null name falls back to describing the call by method, instance and
            // arguments.
            if (string.IsNullOrEmpty(info.OperationName))
            {
                operationDescriptor = new MethodExecutionOperationDescriptor(method, this.Instance, arguments, info.MethodName);
            }
            else
            {
                operationDescriptor = new NamedOperationDescriptor(info.OperationName);
            }

            if (info.RecordingScopeOption == RecordingScopeOption.Atomic)
            {
                // Redreturn the atomic scope as the method state.
                var scope = this.GetRealRecorder().OpenScope(RecordingScopeOption.Atomic);
                // The descriptor is only attached when the scope asks for one.
                if (scope.RequiresOperationDescriptor)
                {
                    scope.OperationDescriptor = operationDescriptor;
                }
                returnValue = scope;
            }
            else
            {
                // A State is returned even when no scope is opened, so the tag is non-null and the
                // exit advice still pops the stack entry pushed below.
                var state = new State();

                if (info.RecordingScopeOption == RecordingScopeOption.Implicit)
                {
                    // A new implicit scope is started only when there is no recordable caller or
                    // the caller uses a different recorder. For example, if A.Foo calls B.Bar and
                    // both share one recorder, Bar joins Foo's scope instead of opening its own.
                    if (callerObject == null || !ReferenceEquals(callerObject.Recorder, this.GetRealRecorder()))
                    {
                        var scope = this.GetRealRecorder().StartImplicitScope();
                        if (scope.RequiresOperationDescriptor)
                        {
                            scope.SetOperationDescriptor(operationDescriptor);
                        }
                        state.Scope = scope;
                    }
                }

                // state is never null, so we are sure that OnExit will be called.
                returnValue = state;
            }

            // Pushed only on paths that return non-null, matching OnMethodExitCore, which pops
            // only for a non-null tag.
            StackTrace.PushOnStack( this.Instance );

            return returnValue;
        }

        /// <summary>
        /// Advice enforcing recording scopes.
        /// </summary>
        /// <param name="args">Method execution advice arguments.</param>
        [OnMethodExitAdvice(Master = "OnMethodEntry")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [MethodExecutionAdviceOptimization(
             MethodExecutionAdviceOptimizations.IgnoreGetMethod | 
             MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior | 
             MethodExecutionAdviceOptimizations.IgnoreGetArguments | 
             MethodExecutionAdviceOptimizations.IgnoreSetArguments | 
             MethodExecutionAdviceOptimizations.IgnoreGetInstance |
             MethodExecutionAdviceOptimizations.IgnoreSetInstance |
             MethodExecutionAdviceOptimizations.IgnoreGetReturnValue |
             MethodExecutionAdviceOptimizations.IgnoreSetReturnValue |
             MethodExecutionAdviceOptimizations.IgnoreSetMethodExecutionTag |
             MethodExecutionAdviceOptimizations.IgnoreGetYieldValue |
             MethodExecutionAdviceOptimizations.IgnoreSetYieldValue |
             MethodExecutionAdviceOptimizations.IgnoreGetDeclarationIdentifier
             )]
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        public void OnMethodExit(MethodExecutionArgs args)
        {
            // Receives the tag produced by OnMethodEntry. The exception is used to decide whether
            // an atomic scope completes.
            this.OnMethodExitCore(args.MethodExecutionTag, args.Exception);
        }

        /// <summary>
        /// Advice enforcing recording scopes.
        /// </summary>
        /// <param name="args">Method execution advice arguments.</param>
        [OnMethodExitAdvice(Master = "OnMethodEntryNoContext")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [MethodExecutionAdviceOptimization(
             MethodExecutionAdviceOptimizations.IgnoreGetMethod | 
             MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior | 
             MethodExecutionAdviceOptimizations.IgnoreGetArguments | 
             MethodExecutionAdviceOptimizations.IgnoreSetArguments | 
             MethodExecutionAdviceOptimizations.IgnoreGetInstance |
             MethodExecutionAdviceOptimizations.IgnoreSetInstance |
             MethodExecutionAdviceOptimizations.IgnoreGetReturnValue |
             MethodExecutionAdviceOptimizations.IgnoreSetReturnValue |
             MethodExecutionAdviceOptimizations.IgnoreSetMethodExecutionTag |
             MethodExecutionAdviceOptimizations.IgnoreGetYieldValue |
             MethodExecutionAdviceOptimizations.IgnoreSetYieldValue |
             MethodExecutionAdviceOptimizations.IgnoreGetDeclarationIdentifier
             )]
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        public void OnMethodExitNoContext(MethodExecutionArgs args)
        {
            this.OnMethodExitCore(args.MethodExecutionTag, args.Exception);
        }

        /// <summary>
        /// A null tag means entry did nothing. Exit also does nothing while the instance has no
        /// recorder. For a State, the stack entry is popped and the implicit scope disposed. For an
        /// atomic RecordingScope, Complete is called only when the method did not throw, so a
        /// throwing method leaves the scope disposed without completion.
        /// </summary>
        private void OnMethodExitCore( object stateObject, Exception exception )
        {
            if ( stateObject == null || this.instanceAsRecordable.Recorder == null )
                return;

            var state = stateObject as State;
            if ( state != null )
            {
                StackTrace.PopFromStack();
                state.Scope.Dispose();
            }
            else
            {
                // This is an atomic scope.
                RecordingScope scope = stateObject as RecordingScope;
                if ( scope != null )
                {
                    StackTrace.PopFromStack();
                    if ( exception == null )
                    {
                        scope.Complete();
                    }
                    scope.Dispose();
                }
            }
        }

        /// <summary>
        /// Exactly one of SelectMethods and SelectMethodsNoContext returns methods, chosen by
        /// ProvideMethodContext. Each method therefore gets one entry and exit pair, and null
        /// selects nothing.
        /// </summary>
        private IEnumerable<MethodBase> SelectMethods( Type type )
        {
            if (this.ProvideMethodContext)
            {
                return SelectMethodsCore( type );
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Mirror of SelectMethods. Used when ProvideMethodContext is false, so the cheaper advice
        /// without method or arguments applies.
        /// </summary>
        private IEnumerable<MethodBase> SelectMethodsNoContext( Type type )
        {
            if (!this.ProvideMethodContext)
            {
                return SelectMethodsCore( type );
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Selects non-abstract instance methods declared on the type itself, public or internal
        /// only. Event accessors, property getters and methods marked Skip are left out. Property
        /// setters remain. Protected internal methods report neither IsPublic nor IsAssembly, so
        /// they are excluded too.
        /// </summary>
        private static IEnumerable<MethodBase> SelectMethodsCore( Type type )
        {
            return type.GetMethods( BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic )
                       .Where( m => 
                            {
                                if ( m.IsAbstract )
                                    return false;

                                if ( m.IsEventAccessor() || m.IsPropertyGetter() || ( !m.IsPublic && !m.IsAssembly ) )
                                    return false;

                                var attributes = m.GetCustomAttributesOnTarget<RecordingScopeAttribute>(ReflectionSearchOptions.IncludeDerivedTypes);
                                if (attributes.Count > 0 && attributes[0].Option == RecordingScopeOption.Skip)
                                {
                                    return false;
                                }

                                return true;
                            });
        }

        Recorder IRecordableController.GetRealRecorder()
        {
            return this.GetRealRecorder();
        }

        /// <summary>
        /// Goes through the instance's IRecordable.Recorder, which is served by impl, so it returns
        /// null while no recorder is attached.
        /// </summary>
        private Recorder GetRealRecorder()
        {
            return this.instanceAsRecordable.Recorder;
        }

        /// <summary>
        /// Holder used as the method execution tag for non-atomic calls. Scope stays unset when no
        /// new implicit scope was opened.
        /// </summary>
        private class State
        {
            public ImplicitRecordingScope Scope;
        }

        /// <summary>
        /// Always adds SetRecordableFieldAspect to the target, then whatever aspect instances
        /// AggregatableAspectProvider requires for the target type.
        /// </summary>
        IEnumerable<AspectInstance> IAspectProvider.ProvideAspects( object targetElement )
        {
            yield return new AspectInstance( targetElement, new SetRecordableFieldAspect() );
            foreach (var requireAttributeInstance in AggregatableAspectProvider.RequireAggregatableAspect( (Type)targetElement ))
            {
                yield return requireAttributeInstance;
            }
        }

        #endregion

        #region IDynamicInterfaceImplementation Members

        /// <summary>
        /// The advised object is the target instance, not the aspect.
        /// </summary>
        object IDynamicInterfaceImplementation.AdvisedObject => this.Instance;

        /// <summary>
        /// Introduced as a virtual protected member that overrides or yields to an existing one. It
        /// returns the aspect itself for IRecordableController. Any other type goes to the base
        /// QueryInterface when one exists, and otherwise the result is null.
        /// </summary>
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [IntroduceMember(IsVirtual = true, LinesOfCodeAvoided = 0, OverrideAction = MemberOverrideAction.OverrideOrIgnore, Visibility = Visibility.Family)]
        public object QueryInterface( Type type )
        {
            if (type == typeof( IRecordableController ))
            {
                return this;
            }
            else
            {
                return this.BaseQueryInterface?.Invoke(type);
            }
        }

        /// <summary>
        /// Tries in order: the target instance, the aspect itself, the target's final
        /// QueryInterface, then the base one. It returns null when all of them fail, for example
        /// for a type nothing implements.
        /// </summary>
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public T QueryInterface<T>() 
            where T : class
        {
            var instance = this.Instance as T;
            
            if (instance == null)
            {
               instance = this as T;

               if (instance == null)
               {
                    instance = (T) this.QueryInterfaceMethod?.Invoke(typeof(T));

                    if (instance == null)
                    {
                        instance = (T) this.BaseQueryInterface?.Invoke(typeof(T));
                    }
                }
            }

            return instance;
        }

        /// <summary>
        /// Bound before introductions, so it refers to an OnChildAttached the class already has, if
        /// any. OnChildAttached checks it for null before calling it.
        /// </summary>
        [ImportMember("OnChildAttached", Order = ImportMemberOrder.BeforeIntroductions)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Action<object, ChildInfo> OnChildAttachedMethod;

        [ImportMember("OnParentChanged", Order = ImportMemberOrder.BeforeIntroductions)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Action OnParentChangedBaseMethod;

        /// <summary>
        /// Set in RuntimeInitializeInstance and not serialized.
        /// </summary>
        [PNonSerialized]
        private IRecordable instanceAsRecordable;
        /// <summary>
        /// Serialized with the aspect, so the table built in CompileTimeInitialize is available at
        /// runtime without reflection.
        /// </summary>
        private RecordingScopeInfo[] recordingScopeInfos;

        /// <summary>
        /// Bound before introductions and optional, so it is the type's own or inherited
        /// QueryInterface, or null. Callers use the null-conditional call for that reason.
        /// </summary>
        [ImportMember("QueryInterface", IsRequired = false, LinesOfCodeAvoided = 0, Order = ImportMemberOrder.BeforeIntroductions)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Func<Type, object> BaseQueryInterface;

        /// <summary>
        /// Required and bound after introductions, so it points at the QueryInterface the class
        /// ends up with, including the one introduced here.
        /// </summary>
        [ImportMember("QueryInterface", IsRequired = true, LinesOfCodeAvoided = 0, Order = ImportMemberOrder.Default)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Func<Type, object> QueryInterfaceMethod;
        #endregion

        /// <summary>
        /// Values follow the lifecycle order. Scope handling requires Constructed exactly, so
        /// Initialized alone is not enough.
        /// </summary>
        internal enum InitializationStatus : byte
        {
            Uninitialized = 0,
            Initialized = 1,
            Constructed = 2,
        }
    }
}
