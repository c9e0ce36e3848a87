/*
 * Classifies the declared instance methods and events of the target type at build time, then
 * guards each group with the matching concurrency advice at run time. CompileTimeValidate stores
 * the results of GetConcurrentAccessLevel and the threading model's flags in a BuildTimeState. The
 * Select pointcut methods hand those lists to PostSharp, which weaves the advices. On method
 * entry, each advice acquires a token from the instance's controller at the group's level and
 * keeps it in MethodExecutionTag. The paired success advice calls Complete on that token and the
 * exception advice calls Dispose. Event add and remove run under a spin lock, and yield-event
 * handlers run inside a Yield access scope.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Base attribute for mutable objects. Implements <see cref="IThreadAware"/>.
    /// </summary>
    /// <remarks>
    /// <para>Aspect instances of this type enforce concurrency control using conventions for naming
    /// methods. Each method of the type is considered a method that reads, writes or upgrades the state of the object, 
    /// or a method that does not access the state of the object at all. 
    /// Other are considered unknown methods and will not be granted access. The type also defines
    /// conventions for accessing instance fields. Field must never be read or written directly but through properties.
    /// </para>
    /// </remarks>
    public abstract class MutableThreadAwareObjectAttribute : ThreadAwareObjectAttribute
    {
        /// <summary>
        /// Filled by CompileTimeValidate and never serialized. The Select methods dereference it,
        /// so they would throw if PostSharp called them before validation had run for the type.
        /// </summary>
        [PNonSerialized] private BuildTimeState buildTimeState;
        /// <summary>
        /// Computed at build time from an assembly attribute and carried to run time only through
        /// the nested Serializer.
        /// </summary>
        private bool deadlockDetectionEnabled;

        /// <summary>
        /// SpinLock is a mutable struct, so it is used in place through this field; entering a copy
        /// would lock only the copy. It is not serialized, so each deserialized aspect starts with
        /// a default, unheld lock.
        /// </summary>
        [PNonSerialized]
        private SpinLock eventLock;

        /// <summary>
        /// Initializes a new <see cref="MutableThreadAwareObjectAttribute"/>.
        /// </summary>
        protected MutableThreadAwareObjectAttribute()
        {
            // Evaluated only during the PostSharp build. Verification defaults on when the
            // project's Configuration compares equal to "debug" ignoring case, so "Debug" or
            // "DEBUG" both enable it and "Release" does not.
            if ( PostSharpEnvironment.IsPostSharpRunning )
            {
                this.RuntimeVerificationEnabled = string.Equals(
                    PostSharpEnvironment.CurrentProject.EvaluateExpression( "{$Configuration}" ), "debug",
                    StringComparison.OrdinalIgnoreCase );
            }
        }

        /// <inheritdoc />
        public override bool IsReadOnly
        {
            // Mutable objects always report that their state can change.
            get { return false; }
        }

        /// <inheritdoc />
        public override bool CompileTimeValidate( Type type )
        {
            // Field checks in the base may report errors, but methods and events are still
            // classified, and the base result is what gets returned.
            var success = base.CompileTimeValidate( type );

            // A fresh state for each validated type, so lists never mix between types.
            this.buildTimeState = new BuildTimeState();

            // DeclaredOnly limits the scan to methods declared on this type, public and non-public
            // instance methods alike.
            foreach (
                var method in
                    type.GetMethods( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                                     BindingFlags.DeclaredOnly ) )
            {
                switch (GetConcurrentAccessLevel(method))
                {
                    // None: the method gets no advice at all.
                    case ConcurrentAccessLevel.None:
                        break;
                    case ConcurrentAccessLevel.Write:
                        this.buildTimeState.WriteMethods.Add( method );
                        break;
                    case ConcurrentAccessLevel.UpgradableRead:
                        this.buildTimeState.UpgradableReadMethods.Add( method );
                        break;
                    case ConcurrentAccessLevel.Unchecked:
                        // Without runtime verification, explicitly synchronized methods are left
                        // unadvised instead of getting Unchecked access.
                        if ( !this.RuntimeVerificationEnabled )
                        {
                            break;
                        }

                        this.buildTimeState.UncheckedMethods.Add( method );
                        break;
                    // Public or internal methods with no more specific level are still advised, at
                    // the Unspecified level.
                    case ConcurrentAccessLevel.Unspecified:
                        this.buildTimeState.OtherMethods.Add( method );
                        break;
                    case ConcurrentAccessLevel.Read:
                        this.buildTimeState.ReadMethods.Add( method );
                        break;
                }
            }

            foreach (
                var eventInfo in
                    type.GetEvents( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                                    BindingFlags.DeclaredOnly ) )
            {
                // The two checks are independent, so one event can land in both lists, or in
                // neither if the model is neither thread-safe nor yield-capable.
                if ( this.ThreadingModel.IsThreadSafe )
                {
                    this.buildTimeState.SynchronizedEvents.Add( eventInfo );
                }

                if ( this.ThreadingModel.SupportsYield )
                {
                    this.buildTimeState.YieldEvents.Add( eventInfo );
                }
            }

            // Enabled when the target type's assembly carries a DeadlockDetectionPolicy attribute.
            this.deadlockDetectionEnabled =
                ReflectionSearch.HasCustomAttribute( type.Assembly, typeof(DeadlockDetectionPolicy), false );

            return success;
        }


        /// <summary>
        /// Gets a value indicating whether deadlock detection should be enabled.
        /// </summary>
        protected bool DeadlockDetectionEnabled
        {
            get { return this.deadlockDetectionEnabled; }
        }

        /// <summary>
        /// Gets the controller of a method based on its name.
        /// </summary>
        /// <param name="method">A method.</param>
        /// <returns>The access controller for the <paramref name="method" />.</returns>
        protected virtual ConcurrentAccessLevel GetConcurrentAccessLevel(MethodInfo method)
        {
            // Checked first, so an explicitly synchronized method is Unchecked even if it is an
            // event accessor or non-public.
            if (ReflectionSearch.HasCustomAttribute(method, typeof(ExplicitlySynchronizedAttribute), false))
            {
                return ConcurrentAccessLevel.Unchecked;
            }

            // Event accessors are excluded here because the event advices below handle them.
            // Property accessors such as get_X fall through to the visibility test.
            if ( (method.Attributes & MethodAttributes.SpecialName) != 0)
            {
                if ( method.Name.StartsWith( "add_" ) || method.Name.StartsWith( "remove_" ) )
                {
                    return ConcurrentAccessLevel.None;
                }
            }

            // Private, protected and protected internal methods are neither Public nor Assembly,
            // so they return None. For example, a private Bar gives None, while a public Foo or an
            // internal property getter gives Unspecified.
            if ( !method.IsPublic && !method.IsAssembly )
            {
                return ConcurrentAccessLevel.None;
            }

            // This implementation returns only Unchecked, None or Unspecified. The read, write and
            // upgradable-read lists therefore stay empty unless an override returns those levels.
            return ConcurrentAccessLevel.Unspecified;
        }

        /// <inheritdoc />
        protected override void Advise( object obj )
        {
            // Passes the instance and its current controller, own or parent, to
            // ThreadAwareServices.
            ThreadAwareServices.Advice( obj, this.GetActualController() );
        }

        #region Event handler interception

        /// <summary>
        /// The type argument is ignored; the list was already built for this type by
        /// CompileTimeValidate.
        /// </summary>
        private IEnumerable<EventInfo> SelectYieldEvents( Type type )
        {
            return this.buildTimeState.YieldEvents;
        }

        [MethodPointcut( "SelectYieldEvents" )]
        [OnEventInvokeHandlerAdvice]
        public void OnYieldEventInvoke( EventInterceptionArgs args )
        {
            // The Yield token is disposed when the handler returns or throws.
            using ( GetActualController().AcquireAccess( ConcurrentAccessLevel.Yield ) )
            {
                args.ProceedInvokeHandler();
            }
        }

        private IEnumerable<EventInfo> SelectSynchronizedEvents( Type type )
        {
            return this.buildTimeState.SynchronizedEvents;
        }

        [MethodPointcut( "SelectSynchronizedEvents" )]
        [OnEventAddHandlerAdvice]
        public void OnSynchronizedEventAdd( EventInterceptionArgs args )
        {
            // Enter sets lockTaken even if an exception interrupts it, so the finally block exits
            // only a lock that was actually taken.
            var lockTaken = false;
            try
            {
                this.eventLock.Enter( ref lockTaken );
                args.ProceedAddHandler();
            }
            finally
            {
                if ( lockTaken )
                {
                    this.eventLock.Exit();
                }
            }
        }
        
        /// <summary>
        /// Master ties this advice to the same pointcut as OnSynchronizedEventAdd, so the add and
        /// remove accessors of each selected event share one lock.
        /// </summary>
        [OnEventRemoveHandlerAdvice( Master = nameof(OnSynchronizedEventAdd) )]
        public void OnSynchronizedEventRemove( EventInterceptionArgs args )
        {
            var lockTaken = false;
            try
            {
                this.eventLock.Enter( ref lockTaken );
                args.ProceedRemoveHandler();
            }
            finally
            {
                if ( lockTaken )
                {
                    this.eventLock.Exit();
                }
            }
        }
        #endregion

        #region Read method interception

        private IEnumerable<MethodInfo> SelectReadMethods( Type type )
        {
            return this.buildTimeState.ReadMethods;
        }

        /// <summary>
        /// Advice that advises all methods that reads the instance.
        /// </summary>
        [OnMethodEntryAdvice]
        [MethodPointcut( "SelectReadMethods" )]
        public void OnReadMethodEntry( MethodExecutionArgs args )
        {
            // Stored in the per-invocation tag so the paired success or exception advice on the
            // same call can release exactly this token.
            args.MethodExecutionTag = this.GetActualController().AcquireAccess( ConcurrentAccessLevel.Read );
        }

        /// <summary>
        /// Only one of success or exception runs for a call. A normal return ends the token with
        /// Complete, and a thrown exception ends it with Dispose.
        /// </summary>
        [OnMethodSuccessAdvice( Master = nameof(OnReadMethodEntry) )]
        public void OnReadMethodSuccess( MethodExecutionArgs args )
        {
            ( (ConcurrentAccessToken) args.MethodExecutionTag ).Complete();
        }

        [OnMethodExceptionAdvice( Master = nameof(OnReadMethodEntry) )]
        public void OnReadMethodException( MethodExecutionArgs args )
        {
            ( (ConcurrentAccessToken) args.MethodExecutionTag ).Dispose();
        }

        #endregion
        #region Write method interception


        private IEnumerable<MethodInfo> SelectWriteMethods( Type type )
        {
            return this.buildTimeState.WriteMethods;
        }

        [MethodPointcut( "SelectWriteMethods" )]
        [OnMethodEntryAdvice]
        public void OnWriteMethodEntry( MethodExecutionArgs args )
        {
            // The same acquire-then-release pairing as reads, at the Write level.
            args.MethodExecutionTag =
                this.GetActualController().AcquireAccess( ConcurrentAccessLevel.Write );
        }

        [OnMethodSuccessAdvice( Master = nameof(OnWriteMethodEntry) )]
        public void OnWriteMethodSuccess( MethodExecutionArgs args )
        {
            ( (ConcurrentAccessToken) args.MethodExecutionTag ).Complete();
        }

        [OnMethodExceptionAdvice( Master = nameof(OnWriteMethodEntry) )]
        public void OnWriteMethodException( MethodExecutionArgs args )
        {
            ( (ConcurrentAccessToken) args.MethodExecutionTag ).Dispose();
        }

        #endregion

        #region Upgradable-read method interception

        
        private IEnumerable<MethodInfo> SelectUpgradableReadMethods( Type type )
        {
            return this.buildTimeState.UpgradableReadMethods;
        }

        [MethodPointcut( "SelectUpgradableReadMethods" )]
        [OnMethodEntryAdvice]
        public void OnUpgradableReadMethodEntry( MethodExecutionArgs args )
        {
            // The same pairing at the UpgradableRead level.
            args.MethodExecutionTag = this.GetActualController().AcquireAccess( ConcurrentAccessLevel.UpgradableRead );
        }

        [OnMethodSuccessAdvice( Master = nameof(OnUpgradableReadMethodEntry) )]
        public void OnUpgradableReadMethodsuccess( MethodExecutionArgs args )
        {
            ( (ConcurrentAccessToken) args.MethodExecutionTag ).Complete();
        }

        [OnMethodExceptionAdvice( Master = nameof(OnUpgradableReadMethodEntry) )]
        public void OnUpgradableReadMethodException( MethodExecutionArgs args )
        {
            ( (ConcurrentAccessToken) args.MethodExecutionTag ).Dispose();
        }
        #endregion

        #region Other method interception

        private IEnumerable<MethodInfo> SelectOtherMethods( Type type )
        {
            return this.buildTimeState.OtherMethods;
        }

        [MethodPointcut( "SelectOtherMethods" )]
        [OnMethodEntryAdvice]
        public void OnOtherMethodEntry( MethodExecutionArgs args )
        {
            // Unspecified is passed through unchanged, so the controller decides what access an
            // unclassified public or internal method gets.
            args.MethodExecutionTag = this.GetActualController().AcquireAccess( ConcurrentAccessLevel.Unspecified );
        }

        [OnMethodSuccessAdvice( Master = nameof(OnOtherMethodEntry) )]
        public void OnOtherMethodsuccess( MethodExecutionArgs args )
        {
            ( (ConcurrentAccessToken) args.MethodExecutionTag ).Complete();
        }

        [OnMethodExceptionAdvice( Master = nameof(OnOtherMethodEntry) )]
        public void OnOtherMethodException( MethodExecutionArgs args )
        {
            ( (ConcurrentAccessToken) args.MethodExecutionTag ).Dispose();
        }
        #endregion

        #region Unchecked method interception

        private IEnumerable<MethodInfo> SelectUncheckedMethods( Type type )
        {
            return this.buildTimeState.UncheckedMethods;
        }

        [OnMethodEntryAdvice]
        [MethodPointcut( "SelectUncheckedMethods" )]
        public void OnUncheckedMethodEntry( MethodExecutionArgs args )
        {
            // This advice is woven only in builds where RuntimeVerificationEnabled was true during
            // validation.
            args.MethodExecutionTag = this.GetActualController().AcquireAccess( ConcurrentAccessLevel.Unchecked );
        }

        [OnMethodSuccessAdvice( Master = nameof(OnUncheckedMethodEntry) )]
        public void OnUncheckedMethodSuccess( MethodExecutionArgs args )
        {
            ( (ConcurrentAccessToken) args.MethodExecutionTag ).Complete();
        }

        [OnMethodExceptionAdvice( Master = nameof(OnUncheckedMethodEntry) )]
        public void OnUncheckedMethodException( MethodExecutionArgs args )
        {
            ( (ConcurrentAccessToken) args.MethodExecutionTag ).Dispose();
        }

        #endregion

        /// <summary>
        /// Holds build-time lists that the Select pointcut methods read. One list exists for each
        /// advised method group and each event group.
        /// </summary>
        private class BuildTimeState
        {
            public readonly List<MethodInfo> ReadMethods = new List<MethodInfo>();
            public readonly List<MethodInfo> WriteMethods = new List<MethodInfo>();
            public readonly List<MethodInfo> UpgradableReadMethods = new List<MethodInfo>();
            public readonly List<MethodInfo> OtherMethods = new List<MethodInfo>();
            public readonly List<MethodInfo> UncheckedMethods = new List<MethodInfo>();
            public readonly List<EventInfo> YieldEvents = new List<EventInfo>();
            public readonly List<EventInfo> SynchronizedEvents = new List<EventInfo>();
        }

        #region Serializer

        /// <summary>
        /// Custom serializer for the <see cref="MutableThreadAwareObjectAttribute"/> class.
        /// </summary>
        public new class Serializer : ThreadAwareObjectAttribute.Serializer
        {
            /// <summary>
            /// The scope keeps these keys apart from values the base serializer writes under its
            /// own scope.
            /// </summary>
            private const string scope = "PostSharp.Patterns.Threading.MutableThreadAwareObjectAttribute";

            /// <inheritdoc />
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments,
                                                  IArgumentsWriter initializationArguments )
            {
                // The base serializer writes the inherited state first; this class adds only the
                // deadlock detection flag.
                base.SerializeObject( obj, constructorArguments, initializationArguments );
                var attribute = (MutableThreadAwareObjectAttribute) obj;

                initializationArguments.SetValue( nameof(deadlockDetectionEnabled),
                                                  attribute.deadlockDetectionEnabled, scope );
            }

            /// <inheritdoc />
            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                base.DeserializeFields( obj, initializationArguments );
                var attribute = (MutableThreadAwareObjectAttribute) obj;

                // Read back under the same name and scope it was written with; the build-time
                // lists are not restored.
                attribute.deadlockDetectionEnabled = initializationArguments.GetValue<bool>(
                    nameof(deadlockDetectionEnabled), scope );
            }

            /// <inheritdoc />
            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                // The attribute is abstract, so this serializer cannot construct it.
                throw new InvalidOperationException();
            }
        }
        #endregion
    }
}
