using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Utilities;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Base of the aspects that give a class a threading model. The aspect gives the object an
    /// <see cref="IConcurrencyController"/> and, for each entry point of the class, the access that the method must
    /// acquire from it (computed at build time by <see cref="GetConcurrentAccessLevel"/>); woven entry points call
    /// <see cref="OnMethodEntry"/> and then <see cref="OnMethodSuccess"/> or <see cref="OnMethodException"/>. With
    /// <see cref="RuntimeVerificationEnabled"/>, a field of the constructed object written without the access the
    /// model requires raises the controller's exception (<see cref="OnFieldSet"/>).
    /// </summary>
    [ProvideAspectRole( "ThreadingModel" )]
    [ProvideAspectRole( StandardRoles.Threading )]
    [AspectRoleDependency( AspectDependencyAction.Conflict, "ThreadingModel" )]
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.Tracing )]
    [IntroduceInterface( typeof(IThreadAware), OverrideAction = InterfaceOverrideAction.Ignore )]
    [MulticastAttributeUsage( MulticastTargets.Class, Inheritance = MulticastInheritance.Strict, AllowMultiple = false )]
    [Serializer( typeof(Serializer) )]
    public abstract class ThreadAwareAttribute : AggregatableClientAttribute, IThreadAware
    {
        [PNonSerialized] private IConcurrencyController controller;
        [PNonSerialized] private IConcurrencyController parentController;
        private ObjectAccessLevel[] accessLevels;
        [PNonSerialized] private List<MethodInfo> entryPoints;
        [PNonSerialized] private List<FieldInfo> writableFields;

        /// <summary>
        /// Initializes a new <see cref="ThreadAwareAttribute"/>.
        /// </summary>
        protected ThreadAwareAttribute()
        {
            if ( PostSharpEnvironment.IsPostSharpRunning )
            {
                this.RuntimeVerificationEnabled = string.Equals(
                    PostSharpEnvironment.CurrentProject.EvaluateExpression( "{$Configuration}" ), "debug",
                    StringComparison.OrdinalIgnoreCase );
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the threading model is verified at run time: the entry points of the
        /// models that acquire access only then (thread-affine), and the field writes. By default, in the debug
        /// configuration of the project (<c>{$Configuration}</c>).
        /// </summary>
        public bool RuntimeVerificationEnabled { get; set; }

        /// <summary>
        /// Constructor for deserialization.
        /// </summary>
        protected ThreadAwareAttribute( PortableFormatterConstructorContext context ) : base( context )
        {
        }

        internal abstract ThreadingModel ThreadingModel { get; }

        internal abstract IConcurrencyController CreateControllerImpl();

        /// <summary>
        /// Gets the controller of the current object: its parent's, when it is a child, else its own, created on
        /// first use.
        /// </summary>
        internal virtual IConcurrencyController GetConcurrencyController()
        {
            if ( this.parentController != null )
            {
                return this.parentController;
            }

            if ( this.controller == null )
            {
                Interlocked.CompareExchange( ref this.controller, this.CreateControllerImpl(), null );
            }

            return this.controller;
        }

        /// <summary>
        /// Gets the controller that actually controls the object.
        /// </summary>
        protected IConcurrencyController GetActualController() => this.GetConcurrencyController();

        IConcurrencyController IThreadAware.ConcurrencyController => this.GetConcurrencyController();

        void IThreadAware.OnParentControllerChanged( IConcurrencyController parentController ) => this.parentController = parentController;

        /// <summary>
        /// Determines whether a method that is neither public nor internal is still an entry point of the object.
        /// </summary>
        internal virtual bool IsExplicitEntryPoint( MethodInfo method ) => ReflectionSearch.HasCustomAttribute( method, typeof(EntryPointAttribute), true );

        /// <summary>
        /// Gives the access a method needs: <see cref="ObjectAccessLevel.Implicit"/> for entry points (resolved by the
        /// threading model), <see cref="ObjectAccessLevel.NotApplicable"/> for other methods, which run under the
        /// access of their caller.
        /// </summary>
        internal virtual ObjectAccessLevel GetConcurrentAccessLevel( MethodInfo method, bool isEntryPoint, bool isAsync )
            => isEntryPoint ? ObjectAccessLevel.Implicit : ObjectAccessLevel.NotApplicable;

        /// <inheritdoc />
        public override void CompileTimeInitialize( Type type, AspectInfo aspectInfo )
        {
            base.CompileTimeInitialize( type, aspectInfo );

            var builder = new DeclarationIdentifierArrayBuilder<ObjectAccessLevel>();
            var requiresAcquire = this.ThreadingModel.RequiresAcquire( this.RuntimeVerificationEnabled );
            this.entryPoints = new List<MethodInfo>();
            foreach ( var method in type.GetMethods( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly ) )
            {
                var isEntryPoint = method.IsPublic || method.IsAssembly || method.IsFamilyOrAssembly || this.IsExplicitEntryPoint( method );
                var isAsync = method.GetStateMachineKind() == StateMachineKind.Async;
                var level = this.GetConcurrentAccessLevel( method, isEntryPoint, isAsync );
                builder.Add( method, level );

                // An async method would hold its access across its awaits, which the synchronous entry advices do not
                // suspend: it is not advised.
                if ( requiresAcquire && !method.IsAbstract && !isAsync && level != ObjectAccessLevel.None && level != ObjectAccessLevel.NotApplicable )
                {
                    this.entryPoints.Add( method );
                }
            }

            this.accessLevels = builder.ToArray();

            // Fields of delegate types are left out (their null test, assignment and invocation are seldom safe in C#),
            // and so are explicitly synchronized fields and properties.
            this.writableFields = this.RuntimeVerificationEnabled && this.ThreadingModel.RequiresCheckedWrites
                ? type.GetFields( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly )
                      .Where( f => !f.IsInitOnly && !typeof(Delegate).IsAssignableFrom( f.FieldType ) &&
                                   !ReflectionSearch.HasCustomAttribute( (MemberInfo) f.GetAutomaticProperty() ?? f, typeof(ExplicitlySynchronizedAttribute), false ) )
                      .ToList()
                : new List<FieldInfo>();
        }

        private IEnumerable<MethodInfo> SelectEntryPoints( Type type ) => this.entryPoints;

        private IEnumerable<FieldInfo> SelectWritableFields( Type type ) => this.writableFields;

        /// <inheritdoc />
        protected override bool Advise( object obj ) => false;

        /// <inheritdoc />
        protected override bool IsEligibleChild( object child, ChildInfo childInfo ) => child.QueryInterface<IThreadAware>() != null;

        /// <summary>
        /// Called by a woven entry point: acquires the access that the method needs (an implicit access is resolved by
        /// the controller of the threading model).
        /// </summary>
        [OnMethodEntryAdvice]
        [MethodPointcut( nameof(SelectEntryPoints) )]
        public void OnMethodEntry( [DeclarationIdentifier] DeclarationIdentifier method, [State( StateScope.Method )] out ConcurrentAccessToken token )
        {
            token = ConcurrentAccessToken.Null;

            var level = this.accessLevels != null && method.MemberIndex < this.accessLevels.Length
                ? this.accessLevels[method.MemberIndex]
                : ObjectAccessLevel.NotApplicable;

            switch ( level )
            {
                case ObjectAccessLevel.None:
                case ObjectAccessLevel.NotApplicable:
                case ObjectAccessLevel.AsyncImplicit:
                    return;

                default:
                    this.GetConcurrencyController().AcquireAccess( level, ref token );
                    return;
            }
        }

        /// <summary>
        /// Called by a woven entry point when the method returns: releases the access.
        /// </summary>
        [OnMethodSuccessAdvice( Master = nameof(OnMethodEntry) )]
        public static void OnMethodSuccess( [State( StateScope.Method )] ref ConcurrentAccessToken token ) => token.Dispose();

        /// <summary>
        /// Called by a woven entry point when the method throws: releases the access.
        /// </summary>
        [OnMethodExceptionAdvice( Master = nameof(OnMethodEntry) )]
        public static void OnMethodException( [State( StateScope.Method )] ref ConcurrentAccessToken token ) => token.Dispose();

        /// <summary>
        /// Called when a field of the object is written: once the object is constructed, the current thread must have
        /// write access to it (the controller raises its exception otherwise).
        /// </summary>
        [OnLocationSetValueAdvice]
        [MethodPointcut( nameof(SelectWritableFields) )]
        public void OnFieldSet( LocationInterceptionArgs args )
        {
            if ( this.InitializationStatus == AspectInitializationStatus.Constructed )
            {
                this.GetConcurrencyController().RequireAccess( ObjectAccessLevel.Write );
            }

            args.ProceedSetValue();
        }

        /// <summary>
        /// Serializer for <see cref="ThreadAwareAttribute"/>.
        /// </summary>
        public new class Serializer : AggregatableClientAttribute.Serializer
        {
            /// <inheritdoc />
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                base.SerializeObject( obj, constructorArguments, initializationArguments );
                initializationArguments.SetValue( nameof(accessLevels), ( (ThreadAwareAttribute) obj ).accessLevels,
                                                  "PostSharp.Patterns.Threading.ThreadAwareAttribute" );
            }

            /// <inheritdoc />
            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                base.DeserializeFields( obj, initializationArguments );
                ( (ThreadAwareAttribute) obj ).accessLevels =
                    initializationArguments.GetValue<ObjectAccessLevel[]>( nameof(accessLevels), "PostSharp.Patterns.Threading.ThreadAwareAttribute" );
            }
        }
    }
}
