using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking;
using PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Makes a class raise <c>PropertyChanged</c> when one of its properties changes, directly or through the fields
    /// and properties it depends on. At build time the getters of the class's properties are analyzed
    /// (<see cref="PropertiesDependenciesAnalyzer"/>); the class gets <see cref="INotifyPropertyChanged"/> and
    /// <see cref="IQueryInterface"/> (through which <see cref="NotifyPropertyChangedServices"/> finds the aspect). Each
    /// assignment of a field that properties depend on stores their change in the thread's
    /// <see cref="PropertyChangesTracker"/>; the changes are raised when the outermost public method of the object
    /// returns, or at once when the field is assigned from outside the object.
    /// </summary>
    [PSerializable]
    [MulticastAttributeUsage( MulticastTargets.Class, Inheritance = MulticastInheritance.Strict, TargetTypeAttributes = MulticastAttributes.UserGenerated )]
    [IntroduceInterface( typeof(INotifyPropertyChanged), OverrideAction = InterfaceOverrideAction.Ignore, AncestorOverrideAction = InterfaceOverrideAction.Ignore )]
    [IntroduceInterface( typeof(IQueryInterface), OverrideAction = InterfaceOverrideAction.Ignore, AncestorOverrideAction = InterfaceOverrideAction.Ignore )]
    public sealed class NotifyPropertyChangedAttribute : InstanceLevelAspect, INotifyPropertyChanged, INotifyPropertyChangedController, IQueryInterface,
                                                         IDynamicInterfaceImplementation
    {
        private InpcSerializationStore dependencies;

        /// <summary>
        /// Whether the assignment of a field to the value it holds raises no event.
        /// </summary>
        public bool PreventFalsePositives { get; set; }

        /// <summary>
        /// Raised (with the object as sender) when a property of the object has changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public override void CompileTimeInitialize( Type type, AspectInfo aspectInfo )
        {
            PropertiesDependenciesAnalyzer analyzer = new PropertiesDependenciesAnalyzer();
            analyzer.AnalyzeType( type );
            this.dependencies = new InpcSerializationStore( analyzer );
        }

        public override void RuntimeInitialize( Type type )
        {
            this.dependencies.Deserialize();
        }

        public override void RuntimeInitializeInstance()
        {
            PropertyChangesTracker.Current.OnObjectCreated( this );
        }

        [OnLocationSetValueAdvice]
        [MethodPointcut( nameof(SelectFields) )]
        public void OnFieldSet( LocationInterceptionArgs args )
        {
            if ( this.PreventFalsePositives && FieldValueComparer.AreEqual( args.Location.LocationType.IsValueType, args.GetCurrentValue(), args.Value ) )
            {
                return;
            }

            args.ProceedSetValue();

            if ( FieldDependenciesMap.FieldDependentProperties != null &&
                 FieldDependenciesMap.FieldDependentProperties.TryGetValue( args.DeclarationIdentifier, out List<PropertyPath> properties ) )
            {
                PropertyChangesTracker tracker = PropertyChangesTracker.Current;

                foreach ( PropertyPath property in properties )
                {
                    tracker.StoreChangedProperty( this, property );
                }

                tracker.RaisePropertyChangedIfNeeded( this.Instance );
            }
        }

        [OnMethodEntryAdvice]
        [MethodPointcut( nameof(SelectMethods) )]
        public void OnMethodEntry( MethodExecutionArgs args )
        {
            PropertyChangesTracker.Current.PushOnStack( this.Instance );
        }

        [OnMethodExitAdvice( Master = nameof(OnMethodEntry) )]
        public void OnMethodExit( MethodExecutionArgs args )
        {
            PropertyChangesTracker tracker = PropertyChangesTracker.Current;
            tracker.PopFromStack();
            tracker.RaisePropertyChangedIfNeeded( this.Instance );
        }

        /// <summary>
        /// The fields of the type that properties depend on.
        /// </summary>
        private IEnumerable<FieldInfo> SelectFields( Type type )
            => type.GetFields( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly )
                   .Where( f => !f.IsInitOnly && this.dependencies.FieldDependentProperties.ContainsKey( DeclarationIdentifier.GetDeclarationIdentifier( f ) ) );

        /// <summary>
        /// The public methods of the type that can change it (all but property getters).
        /// </summary>
        private IEnumerable<MethodBase> SelectMethods( Type type )
            => type.GetMethods( BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly )
                   .Where( m => !m.IsAbstract && !type.GetProperties( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly )
                                                      .Any( p => p.GetGetMethod( true ) == m ) );

        INotifyPropertyChanged INotifyPropertyChangedController.Instance => (INotifyPropertyChanged) this.Instance;

        void INotifyPropertyChangedController.StorePropertyChanging( string propertyName )
            => PropertyChangesTracker.Current.StoreChangingProperty( this, new PropertyPath( propertyName ) );

        // The aspect introduces no PropertyChanging event, and stores no changes of child objects: nothing to raise.
        void INotifyPropertyChangedController.RaisePropertyChanging( string propertyName )
        {
        }

        void INotifyPropertyChangedController.RaiseChildPropertyChanging( PropertyPath propertyPath, bool tailChangingToNotInstrumented )
        {
        }

        void INotifyPropertyChangedController.StorePropertyChanged( string propertyName )
            => PropertyChangesTracker.Current.StoreChangedProperty( this, new PropertyPath( propertyName ) );

        void INotifyPropertyChangedController.RaisePropertyChanged( string propertyName )
            => this.PropertyChanged?.Invoke( this.Instance, new PropertyChangedEventArgs( propertyName ) );

        void INotifyPropertyChangedController.RaiseChildPropertyChanged( PropertyPath propertyPath, bool tailChangedToNotInstrumented )
        {
        }

        /// <summary>
        /// Gives the object itself, else the aspect (for <see cref="INotifyPropertyChangedController"/>).
        /// </summary>
        public T QueryInterface<T>() where T : class => this.Instance as T ?? this as T;

        object IDynamicInterfaceImplementation.AdvisedObject => this.Instance;
    }
}
