using System;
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
    /// <see cref="OnMethodEntry"/> and then <see cref="OnMethodSuccess"/> or <see cref="OnMethodException"/>.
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

        /// <summary>
        /// Initializes a new <see cref="ThreadAwareAttribute"/>.
        /// </summary>
        protected ThreadAwareAttribute()
        {
        }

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
            foreach ( var method in type.GetMethods( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly ) )
            {
                var isEntryPoint = method.IsPublic || method.IsAssembly || method.IsFamilyOrAssembly || this.IsExplicitEntryPoint( method );
                var isAsync = method.GetStateMachineKind() == StateMachineKind.Async;
                builder.Add( method, this.GetConcurrentAccessLevel( method, isEntryPoint, isAsync ) );
            }

            this.accessLevels = builder.ToArray();
        }

        /// <inheritdoc />
        protected override bool Advise( object obj ) => false;

        /// <inheritdoc />
        protected override bool IsEligibleChild( object child, ChildInfo childInfo ) => child.QueryInterface<IThreadAware>() != null;

        /// <summary>
        /// Called by a woven entry point: acquires the access that the method needs.
        /// </summary>
        public void OnMethodEntry( DeclarationIdentifier method, out ConcurrentAccessToken token )
        {
            token = ConcurrentAccessToken.Null;

            var level = this.accessLevels != null && method.MemberIndex < this.accessLevels.Length
                ? this.accessLevels[method.MemberIndex]
                : ObjectAccessLevel.NotApplicable;

            switch ( level )
            {
                case ObjectAccessLevel.None:
                case ObjectAccessLevel.NotApplicable:
                case ObjectAccessLevel.Implicit:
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
        public static void OnMethodSuccess( ref ConcurrentAccessToken token ) => token.Dispose();

        /// <summary>
        /// Called by a woven entry point when the method throws: releases the access.
        /// </summary>
        public static void OnMethodException( ref ConcurrentAccessToken token ) => token.Dispose();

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
