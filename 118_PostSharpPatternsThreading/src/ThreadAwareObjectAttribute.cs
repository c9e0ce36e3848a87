using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Base class for custom aspects that implement the <see cref="IThreadAware" />
    /// interface.
    /// </summary>
    [ProvideAspectRole( "ThreadingModel" )]
    [ProvideAspectRole( StandardRoles.Threading )]
    [AspectRoleDependency( AspectDependencyAction.Conflict, "ThreadingModel" )]
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.Tracing )]
    [IntroduceInterface( typeof(IThreadAware), OverrideAction = InterfaceOverrideAction.Ignore )]
    [MulticastAttributeUsage( Inheritance = MulticastInheritance.Strict, AllowMultiple = false )]
    public abstract class ThreadAwareObjectAttribute : AggregatableClientAttribute, IThreadAware
    {
        [PNonSerialized] private BuildTimeState buildTimeState;
        [PNonSerialized] private IConcurrencyController ownController;
        [PNonSerialized] private IConcurrencyController parentController;
        [PNonSerialized] private SpinLock controllerInitializationLock;
        [PNonSerialized] private bool useParentController;

        [ImportMember( "IsSynchronizationRoot", IsRequired = false )]
        public Property<bool> IsSynchronizationRootProperty;

        [ImportMember( "OnParentChanged", Order = ImportMemberOrder.BeforeIntroductions )]
        [EditorBrowsable( EditorBrowsableState.Never )]
        public Action OnParentChangedMethod;

        private IThreadAware parentAsThreadAware;

        internal ThreadAwareObjectAttribute()
        {
        }
      
        /// <summary>
        /// Gets the actual concurrency controller, i.e.&#160;the <see cref="ConcurrencyController" />
        /// property in the case of thread-safe classes and an empty controller in the case
        /// of non-thread-safe classes.
        /// </summary>
        /// <returns>An <see cref="IConcurrencyController" /> instance.</returns>
        protected IConcurrencyController GetActualController()
        {
            return ((IThreadAware) this.Instance).ConcurrencyController;
        }

    

        /// <summary>
        /// Gets a value indicating whether the current instance is read-only (i.e. its state cannot be
        /// modified.
        /// </summary>
        public abstract bool IsReadOnly { get; }


        /// <summary>
        /// Gets the current <see cref="ThreadingModel" />.
        /// </summary>
        public abstract ThreadingModel ThreadingModel { get; }

        /// <summary>
        /// When overridden by derived classes, creates a new <see cref="ConcurrencyController" />
        /// singleton that will be assigned to the current instance.
        /// </summary>
        /// <returns>An <see cref="IConcurrencyController" /> instance.</returns>
        protected abstract IConcurrencyController CreateController();

        /// <summary>
        /// Gets the  <see cref="ConcurrencyController" /> object associated to the current instance.
        /// </summary>
        public virtual IConcurrencyController ConcurrencyController
        {
            get
            {
                // First, check parent controller.
                if ( this.useParentController )
                {
                    if ( this.parentController == null )
                    {
                        this.parentController = this.parentAsThreadAware.ConcurrencyController;
                    }

                    return this.parentController;
                }

                // Then, check our own controller (without lock).
                if ( this.ownController != null )
                {
                    return this.ownController;
                }

                // Lock initialization when the controller is still null.
                var lockTaken = false;
                try
                {
                    this.controllerInitializationLock.Enter( ref lockTaken );

                    // Check own controller (with lock).
                    if ( this.ownController != null )
                    {
                        return this.ownController;
                    }

                    // Create our own controller.
                    this.ownController = this.CreateController();
                }
                finally
                {
                    if ( lockTaken )
                    {
                        this.controllerInitializationLock.Exit();
                    }
                }

                return this.ownController;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current instance is thread-safe.
        /// </summary>
        public virtual bool IsThreadSafe
        {
            get { return this.IsInitialized; }
        }
     
        /// <summary>
        /// Method that must be called by a derived class constructor after the object has been
        /// completely initialized.
        /// </summary>
        /// <param name="reason">Reason for initialization.</param>
        [InitializeAspectInstanceAdvice]
        public void InitializeAspectInstance( AspectInitializationReason reason )
        {
            if ( reason != AspectInitializationReason.Deserialization ) 
            {
                this.OnInstanceInitialized();
            }
        }
        
        /// <summary>
        /// Method that must be called by a derived class constructor after the object has been
        /// completely initialized.
        /// </summary>
        [OnInstanceInitializedAdvice]
        public virtual void OnInstanceInitialized()
        {
            this.IsInitialized = true;
        }

        /// <summary>
        /// Gets or sets a value indicating whether runtime verification should be performed.
        /// </summary>
        public bool RuntimeVerificationEnabled { get; set; }

        #region IAspect members

        /// <inheritdoc />
        public override bool CompileTimeValidate( Type type )
        {
            var success = true;
            this.buildTimeState = new BuildTimeState();

            foreach (
                var field in
                    type.GetFields( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                                    BindingFlags.DeclaredOnly ) )
            {
                if ( typeof(Delegate).IsAssignableFrom( field.FieldType ) )
                {
                    // Ignore fields of delegate types because in C# the null test, the assignment test and the invocation
                    // of such fields are usually very unsafe.
                    continue;
                }

                var autoProperty = field.GetAutomaticProperty();
                var member = (MemberInfo) autoProperty ?? field;

                if ( ReflectionSearch.HasCustomAttribute( member, typeof(ExplicitlySynchronizedAttribute), false ) )
                {
                    continue;
                }

                if ( ( field.IsPublic || field.IsAssembly ) && this.ThreadingModel.RequiresAcquire )
                {
                    ThreadingMessageSource.Instance.Write( field, SeverityType.Error, "THR008", type, field );
                    success = false;
                }

                if ( this.RuntimeVerificationEnabled )
                {
                    if ( this.ThreadingModel.RequiresCheckedReads )
                    {
                        this.buildTimeState.ReadableFields.Add( field );
                    }

                    if ( !field.IsInitOnly && this.ThreadingModel.RequiresCheckedWrites )
                    {
                        this.buildTimeState.WritableFields.Add( field );
                    }
                }
            }

            return success;
        }

        /// <inheritdoc />
        internal override bool LegacyMode
        {
            get { return true; }
        }

#endregion

#region IAggregatable members

        /// <inheritdoc />
        protected sealed override bool IsAcceptableChild( object obj )
        {
            var threadAware = obj.QueryInterface<IThreadAware>();

            if ( threadAware != null )
            {
                return this.ThreadingModel.IsValidChild( threadAware.ThreadingModel );
            }

            var freezable = obj.QueryInterface<IFreezable>();

            if ( freezable != null )
            {
                return true;
            }

            return ThreadingServices.IsImmutable( obj );
        }

#endregion

#region Access advising

        private IEnumerable<FieldInfo> SelectWritableFields( Type type )
        {
            return this.buildTimeState.WritableFields;
        }

        private IEnumerable<FieldInfo> SelectReadableFields( Type type )
        {
            return this.buildTimeState.ReadableFields;
        }

        /// <summary>
        /// Advice that is used when the current instance is writable, i.e. when adaptive synchronization 
        /// is disabled or when it the current instance is read-write.
        /// </summary>
        [OnLocationSetValueAdvice]
        [MethodPointcut( "SelectWritableFields" )]
        [AdviceDependency( AspectDependencyAction.Commute, "OnFieldGet" )]
        public void OnFieldSet( LocationInterceptionArgs args )
        {
            if ( this.IsInitialized )
            {
                this.GetActualController()
                    .RequireAccess( ConcurrentAccessLevel.Write );              
            }

            args.ProceedSetValue();
        }
        
        /// <summary>
        /// Advice that is used when the current instance is read-only, i.e. when adaptive synchronization 
        /// is disabled or when it the current instance is read-only.
        /// </summary>
        [OnLocationGetValueAdvice]
        [MethodPointcut( "SelectReadableFields" )]
        public void OnFieldGet( LocationInterceptionArgs args )
        {
            if ( this.IsInitialized )
            {
                this.GetActualController().RequireAccess( ConcurrentAccessLevel.Read );                
            }

            args.ProceedGetValue();
        }

#endregion

        [IntroduceMember( IsVirtual = true, OverrideAction = MemberOverrideAction.OverrideOrFail, Visibility = Visibility.Family )]
        [EditorBrowsable( EditorBrowsableState.Never )]
        public void OnParentChanged()
        {
            if ( this.OnParentChangedMethod != null )
            {
                this.OnParentChangedMethod();
            }

            if ( !( this.IsSynchronizationRootProperty != null && this.IsSynchronizationRootProperty.Get() ) )
            {
                this.parentController = null;
                this.useParentController = false;
                var parent = this.Instance.QueryInterface<IAggregatable>().Parent;

                if ( parent != null )
                {
                    this.parentAsThreadAware = parent.QueryInterface<IThreadAware>();

                    if ( this.parentAsThreadAware == null )
                    {
                        // The parent is not thread-aware, so the current instance keeps its own controller.
                    }
                    else if (this.parentAsThreadAware.ThreadingModel.IsValidChild(this.ThreadingModel ))
                    {
                        this.useParentController = true;
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            string.Format("An object of class {0} cannot be assigned as a child to an object of class {1} because threading models are incompatible. The child threading model is {2} and the parent threading model is {3}.",
                                this.Instance.GetType(),
                                parent.GetType(),
                                this.ThreadingModel,
                                this.parentAsThreadAware.ThreadingModel));
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current instance has been fully initialized.
        /// This property is set to <c>false</c> while the object is being constructed and it is set to <c>true</c> when
        /// the <see cref="OnInstanceInitialized" /> method is invoked.
        /// </summary>
        /// <remarks>
        /// This property is used to distinguish runtime reading and writing of fields during object construction
        /// from runtime access to fields from other objects that could violate  the thread-safety of the current object.
        /// </remarks>
        protected bool IsInitialized { get; private set; }

        private class BuildTimeState
        {
            public readonly List<FieldInfo> ReadableFields = new List<FieldInfo>();
            public readonly List<FieldInfo> WritableFields = new List<FieldInfo>();
        }

        #region Serializer

        /// <summary>
        /// Custom serializer for the <see cref="ThreadAwareObjectAttribute"/> class.
        /// </summary>
        public new class Serializer : AggregatableClientAttribute.Serializer
        {
            private const string scope = "PostSharp.Patterns.Threading.ThreadAwareObjectAttribute";

            /// <inheritdoc />
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments,
                                                  IArgumentsWriter initializationArguments )
            {
                base.SerializeObject( obj, constructorArguments, initializationArguments );
                var attribute = (ThreadAwareObjectAttribute) obj;

                initializationArguments.SetValue( nameof(IsSynchronizationRootProperty),
                                                  attribute.IsSynchronizationRootProperty, scope );

                initializationArguments.SetValue( nameof(parentAsThreadAware),
                                                  attribute.parentAsThreadAware, scope );

                initializationArguments.SetValue( "<RuntimeVerificationEnabled>k__BackingField",
                                                  attribute.RuntimeVerificationEnabled, scope );

                initializationArguments.SetValue( "<IsInitialized>k__BackingField",
                                                  attribute.IsInitialized, scope );
            }

            /// <inheritdoc />
            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                base.DeserializeFields( obj, initializationArguments );
                var attribute = (ThreadAwareObjectAttribute) obj;

                attribute.IsSynchronizationRootProperty = initializationArguments.GetValue<Property<bool>>(
                    nameof(IsSynchronizationRootProperty), scope );

                attribute.parentAsThreadAware = initializationArguments.GetValue<IThreadAware>(
                    nameof(parentAsThreadAware), scope );

                attribute.RuntimeVerificationEnabled = initializationArguments.GetValue<bool>( "<RuntimeVerificationEnabled>k__BackingField", scope );

                attribute.IsInitialized =  initializationArguments.GetValue<bool>( "<IsInitialized>k__BackingField", scope );
            }

            /// <inheritdoc />
            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                throw new InvalidOperationException();
            }
        }

        #endregion       
    }
}
