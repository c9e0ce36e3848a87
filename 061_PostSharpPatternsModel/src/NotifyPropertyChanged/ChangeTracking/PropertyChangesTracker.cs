/*
 * Collects property-changing and property-changed notifications from instrumented objects'
 * controllers on the current thread and raises them. Changing events are raised at once, but only
 * the first time a controller and path are seen until the accumulators are reset. Changed events
 * are queued in a direct accumulator and a child accumulator, and flushed by RaiseAllEvents or
 * RaisePropertyChanged. A flush repeats until handlers stop queuing new changes, and throws once
 * the pass count exceeds the depth limit. Callers push and pop objects on a stack, and a flush
 * skips controllers whose instance is still on it. SuspendEvents and ResumeEvents nest through a
 * counter: while suspended, changed notifications are recorded in a set and are flushed when the
 * outermost ResumeEvents runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using PostSharp.Extensibility;
using PostSharp.Patterns.Aggregation;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Utilities;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking
{
    [SuppressMessage( "Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "PostSharp.Patterns.Model" )]
    internal class PropertyChangesTracker
    {
        // Hard to find the proper limit, 
        // but 10 didn't simply catch some bugs with recursion that should stop on 64
        // other in databinding tests
        private const int infiniteChangeLoopHeuristicDepth = 64;

        /// <summary>
        /// Each thread that reads Current gets its own tracker, so the suspend level, the stack and
        /// the accumulators of one thread are not seen by another, and nothing here locks.
        /// </summary>
        [ThreadStatic]
        private static PropertyChangesTracker current;

        /// <summary>
        /// These four backing fields stay null until the matching lazy property below is first
        /// read, so a thread that records no change allocates no accumulator.
        /// </summary>
        private ChangedPropertiesAccumulator propertyChangesAccumulator;
        private ChangedPropertiesAccumulator childPropertyChangesAccumulator;
        private ChangingPropertiesAccumulator propertyChangingAccumulator;
        private ChangingPropertiesAccumulator childPropertyChangingAccumulator;
        /// <summary>
        /// This set holds changed notifications recorded while suspended. Because it is a HashSet
        /// keyed by controller identity, child flag and path, the same change recorded twice is
        /// kept once and raised once on resume.
        /// </summary>
        private readonly HashSet<SuspendedPropertyChangeRecord> suspendedPropertyChanges;
        /// <summary>
        /// This set holds controllers reported through OnObjectCreated while suspended.
        /// StoreChangedProperty and StoreChangedChildProperty record nothing for them, and
        /// StoreChangingChildProperty returns early for them.
        /// </summary>
        private readonly HashSet<ControllerWrapper> suspendedControllers;

        /// <summary>
        /// This is the stack of objects pushed by callers, created lazily by the StackContext
        /// property.
        /// </summary>
        private StackContext stackTrace;
        /// <summary>
        /// This counts nested SuspendEvents calls that have not yet been resumed; any value above
        /// zero means suspended.
        /// </summary>
        private int suspendLevel;

        /// <summary>
        /// This struct is the key of suspendedPropertyChanges. Equality compares the controller by
        /// reference and the child flag and path by value, and the hash is computed once in the
        /// constructor.
        /// </summary>
        private struct SuspendedPropertyChangeRecord : IEquatable<SuspendedPropertyChangeRecord>
        {
            public SuspendedPropertyChangeRecord( INotifyPropertyChangedController controller, bool childProperty, PropertyPath propertyPath )
            {
                this.Controller = controller;
                this.ChildProperty = childProperty;
                this.PropertyPath = propertyPath;

                // Unchecked lets the multiply-xor mixing wrap on overflow instead of throwing.
                // RuntimeHelpers.GetHashCode gives the identity hash, which matches the
                // ReferenceEquals test in Equals even if the controller overrides GetHashCode.
                unchecked
                {
                    this.hash = 875391323;
                    this.hash *= 1425645821;
                    this.hash ^= RuntimeHelpers.GetHashCode( this.Controller );
                    this.hash *= 1425645821;
                    this.hash ^= this.ChildProperty.GetHashCode();
                    this.hash *= 1425645821;
                    this.hash ^= this.PropertyPath.GetHashCode();
                }
            }

            /// <summary>
            /// The hash is cached because the struct's properties are read-only, so it cannot go
            /// stale.
            /// </summary>
            private readonly int hash;

            public readonly INotifyPropertyChangedController Controller { get; }

            public readonly bool ChildProperty { get; }

            public readonly PropertyPath PropertyPath { get; }

            public bool Equals( SuspendedPropertyChangeRecord other )
                => ReferenceEquals( this.Controller, other.Controller ) &&
                   this.ChildProperty == other.ChildProperty &&
                   this.PropertyPath.Equals( other.PropertyPath );

            /// <summary>
            /// Any boxed value that is not a SuspendedPropertyChangeRecord compares unequal.
            /// </summary>
            public override bool Equals( object obj )
                => obj is SuspendedPropertyChangeRecord changeRecord ? this.Equals( changeRecord ) : false;

            public override int GetHashCode() => this.hash;
        }

        /// <summary>
        /// This wrapper makes the HashSet compare controllers by reference identity, ignoring any
        /// Equals or GetHashCode the controller type defines.
        /// </summary>
        private struct ControllerWrapper : IEquatable<ControllerWrapper>
        {
            public INotifyPropertyChangedController Controller { get; }

            // caching hash in struct does not improve performace
            public ControllerWrapper( INotifyPropertyChangedController controller ) => this.Controller = controller;

            public bool Equals( ControllerWrapper other ) => ReferenceEquals( this.Controller, other.Controller );

            public override bool Equals( object obj ) => obj is ControllerWrapper wrapper ? this.Equals( wrapper ) : false;

            /// <summary>
            /// The identity hash pairs with the ReferenceEquals test in Equals, so equal wrappers
            /// always share a hash.
            /// </summary>
            public override int GetHashCode() => RuntimeHelpers.GetHashCode( this.Controller );
        }

        private PropertyChangesTracker()
        {
            this.suspendedPropertyChanges = new HashSet<SuspendedPropertyChangeRecord>( );
            this.suspendedControllers = new HashSet<ControllerWrapper>( );
        }

        /// <summary>
        /// The tracker is created on first access per thread; the field is thread-static, so two
        /// threads cannot race on this assignment.
        /// </summary>
        public static PropertyChangesTracker Current => current ?? ( current = new PropertyChangesTracker( ) );

        public bool IsSuspended => this.suspendLevel > 0;

        internal ChangedPropertiesAccumulator PropertyChangesAccumulator
            => this.propertyChangesAccumulator ?? ( this.propertyChangesAccumulator = new ChangedPropertiesAccumulator( ) );

        internal ChangedPropertiesAccumulator ChildPropertyChangesAccumulator
            => this.childPropertyChangesAccumulator ?? ( this.childPropertyChangesAccumulator = new ChangedPropertiesAccumulator( ) );

        internal ChangingPropertiesAccumulator PropertyChangingAccumulator
            => this.propertyChangingAccumulator ?? ( this.propertyChangingAccumulator = new ChangingPropertiesAccumulator( ) );

        internal ChangingPropertiesAccumulator ChildPropertyChangingAccumulator
            => this.childPropertyChangingAccumulator ?? ( this.childPropertyChangingAccumulator = new ChangingPropertiesAccumulator( ) );

        private StackContext StackContext => this.stackTrace ?? ( this.stackTrace = new StackContext( ) );

        /// <summary>
        /// This is true while this tracker is invoking handlers. RaisePropertyChangedIfNeeded and
        /// ResetPropertyChangingIfNeeded test it, so a change made inside a handler neither starts
        /// a nested flush nor resets the changing accumulators; the running flush loop picks such
        /// changes up on its next pass.
        /// </summary>
        public bool AreEventsFiring { get; private set; }

        // Signalling when creation of instrumented object ends is needed only to handle property changes performed during object construction
        // Those changes may come from Initialize(Object) that may happen during construction of aspect classes
        // We used to wait for the first binding to be instantiated and use it as the signal
        // That was problematic from two reasons 1) The first thing the bindings do is read data context, and many classes do not set it in constructor)
        // 2) Using the data context may result in circular initialization of Aspects ("there has been CompositeAspect initialized for a different instance" exception)
        public void OnObjectCreated( INotifyPropertyChangedController controller )
        {
            // Outside a suspension nothing is recorded, so a controller created then is treated
            // like any other.
            if ( this.suspendLevel > 0 )
            {
                // the same entities can get fired and rised because of Suspend/Immediate/Resume/+ 
                this.suspendedControllers.Add( new ControllerWrapper( controller ) );
            }
        }

        /// <summary>
        /// Callers must pair each push with a PopFromStack; the top of the stack decides whether
        /// RaisePropertyChangedIfNeeded flushes.
        /// </summary>
        public void PushOnStack( object o )
            => this.StackContext.PushOnStack( o );

        public object PopFromStack()
            => this.StackContext.Pop( );

        /// <summary>
        /// Returns null on an empty stack instead of throwing, which lets callers compare the top
        /// directly with an instance or with null.
        /// </summary>
        public object StackPeek()
        {
            if ( this.StackContext.Count == 0 )
            {
                return null;
            }
            else
            {
                return this.StackContext.Peek( );
            }
        }

        public void RaisePropertyChangedIfNeeded( object instance )
        {
            // While the instance itself is on top of the stack its own code is still running, so
            // the flush is left for later; while a handler runs, the active flush loop already
            // re-reads the accumulators.
            if ( (this.StackPeek( ) != instance) && !this.AreEventsFiring )
            {
                this.RaisePropertyChanged( instance );
            }
        }

        public void ResetPropertyChangingIfNeeded( INotifyPropertyChangedController controller )
        {
            // With nothing on the stack or no controller given, every controller's changing state
            // is cleared, so PropertyChanging can fire again for any path.
            if ( this.StackPeek( ) == null || controller == null )
            {
                this.ResetPropertyChanging( );
            }
            else if ( !ReferenceEquals( this.StackPeek( ), controller.Instance ) && !this.AreEventsFiring )
            {
                this.ResetPropertyChanging( controller );
            }
        }

        public void StoreChangedProperty( INotifyPropertyChangedController controller, PropertyPath propertyPath )
        {
            // While suspended, the change goes into the deduplicating set instead of the
            // accumulator. The two false arguments to AddProperty below mark a direct, non-child
            // change with no tail flag.
            if ( this.suspendLevel > 0 )
            {
                if ( !this.suspendedControllers.Contains( new ControllerWrapper( controller ) ) )
                {
                    this.suspendedPropertyChanges.Add( new SuspendedPropertyChangeRecord(
                        controller,
                        false,
                        propertyPath ) );
                }
            }
            else
            {
                this.PropertyChangesAccumulator.AddProperty( controller, propertyPath, false, false );
            }
        }

        /// <summary>
        /// While suspended, the tailChangedToNotInstrumented argument is not kept, because the
        /// record has no field for it and ResumeEvents passes false.
        /// </summary>
        public void StoreChangedChildProperty( INotifyPropertyChangedController controller, PropertyPath propertyPath, bool tailChangedToNotInstrumented = false )
        {
            if ( this.suspendLevel > 0 )
            {
                if ( !this.suspendedControllers.Contains( new ControllerWrapper( controller ) ) )
                {
                    this.suspendedPropertyChanges.Add( new SuspendedPropertyChangeRecord(
                        controller,
                        true,
                        propertyPath ) );
                }
            }
            else
            {
                this.ChildPropertyChangesAccumulator.AddProperty( controller, propertyPath, true, tailChangedToNotInstrumented );
            }
        }

        public void StoreChangingProperty( INotifyPropertyChangedController controller, PropertyPath propertyPath )
        {
            // Changing notifications are not recorded while suspended, so none of them are raised
            // later on resume.
            if ( this.suspendLevel > 0 )
            {
                return;
            }

            // The event is raised only when TryAddProperty returns true. Only the first element of
            // the path is passed, so a change to A.B raises PropertyChanging for A.
            if ( this.PropertyChangingAccumulator.TryAddProperty( controller, propertyPath ) )
            {
                this.AreEventsFiring = true;
                try
                {
                    controller.RaisePropertyChanging( propertyPath[0] );
                }
                finally
                {
                    this.AreEventsFiring = false;
                }
            }
        }

        public void StoreChangingChildProperty( INotifyPropertyChangedController controller, PropertyPath propertyPath, bool tailChangedToNotInstrumented = false )
        {
            // The purpose of this function is to check if suspended properties were already propagated in bulk when resuming, which makes the possible duplicates quite cheap.
            if ( this.suspendLevel > 0 && this.suspendedControllers.Contains( new ControllerWrapper( controller ) ) )
            {
                return;
            }

            if ( this.ChildPropertyChangingAccumulator.TryAddProperty( controller, propertyPath ) )
            {
                this.AreEventsFiring = true;
                try
                {
                    controller.RaiseChildPropertyChanging( propertyPath, tailChangedToNotInstrumented );
                }
                finally
                {
                    this.AreEventsFiring = false;
                }
            }
        }

        /// <summary>
        /// Clears the recorded changing paths of one controller in both accumulators, so its next
        /// change raises PropertyChanging again.
        /// </summary>
        private void ResetPropertyChanging( INotifyPropertyChangedController controller )
        {
            this.ChildPropertyChangingAccumulator.Reset( controller );
            this.PropertyChangingAccumulator.Reset( controller );
        }

        private void ResetPropertyChanging()
        {
            this.ChildPropertyChangingAccumulator.Reset( );
            this.PropertyChangingAccumulator.Reset( );
        }

        /// <summary>
        /// The source is null, so the stack test in RaisePropertyChangesInternal never defers a
        /// node and every queued change is raised.
        /// </summary>
        public void RaiseAllEvents()
        {
            if ( this.IsSuspended )
            {
                return;
            }

            var repetitions = 0;

            // A child flush can queue direct changes and the reverse, so the loop alternates both
            // accumulators, child first, until a round raises nothing.
            while ( true )
            {
                var raisedChild = this.RaisePropertyChangesInternal( null, this.ChildPropertyChangesAccumulator, ref repetitions );
                var raised = this.RaisePropertyChangesInternal( null, this.PropertyChangesAccumulator, ref repetitions );

                if ( !raisedChild && !raised )
                {
                    // Enough; no events happen anymore.
                    break;
                }

                if ( repetitions > infiniteChangeLoopHeuristicDepth )
                {
                    throw new NotifyPropertyChangedOverflowException( "Possibly an infinite loop while raising PropertyChanged events." );
                }
            }
        }

        /// <summary>
        /// This works like RaiseAllEvents, except that controllers of other objects still on the
        /// stack are deferred, while those of source are not.
        /// </summary>
        public void RaisePropertyChanged( object source )
        {
            if ( this.IsSuspended )
            {
                return;
            }

            var repetitions = 0;

            while ( true )
            {
                var raisedChild = this.RaisePropertyChangesInternal( source, this.ChildPropertyChangesAccumulator, ref repetitions );
                var raised = this.RaisePropertyChangesInternal( source, this.PropertyChangesAccumulator, ref repetitions );

                if ( !raisedChild && !raised )
                {
                    // Enough; no events happen anymore.
                    break;
                }

                if ( repetitions > infiniteChangeLoopHeuristicDepth )
                {
                    throw new NotifyPropertyChangedOverflowException( "Possibly an infinite loop while raising PropertyChanged events." );
                }
            }
        }

        /// <summary>
        /// Compacts the accumulator, then runs passes that remove and raise queued nodes until a
        /// pass handles none. It returns true if any event was raised, and adds one to loopCount
        /// per non-empty pass.
        /// </summary>
        private bool RaisePropertyChangesInternal( object source, ChangedPropertiesAccumulator accumulator, ref int loopCount )
        {
            if ( accumulator.IsEmpty )
            {
                return false;
            }

            var result = false;

            this.AreEventsFiring = true;
            try
            {
                accumulator.Compact( );

                while ( true )
                {
                    // count property changes per controller and keep which events were already raised
                    // property change event is raised only once per controller, all changes will be combined in there     
                    var property = 0;
                    // This map is rebuilt every pass. It maps each controller, compared by
                    // identity, to the paths already raised for it in this pass, so one controller
                    // gets at most one event per prefix per pass.
                    Dictionary<INotifyPropertyChangedController, PropertyPathPrefixTree> propertyChanges = null;

                    var enumerator = accumulator.GetNodeEnumerator( );
                    while ( enumerator.MoveNext( ) )
                    {
                        var node = enumerator.Current;
                        var descriptor = node.Value;

                        var controller = descriptor.Controller;
                        if ( controller != null )
                        {
                            // Raise only if the source has not been set or the prop has not been raised from source's setter
                            if ( source != null && !ReferenceEquals( source, controller.Instance ) && this.stackTrace.Any( el => ReferenceEquals( el, controller.Instance ) ) )
                            {
                                continue;
                            }

                            // The node is removed before its event is raised, so a handler that
                            // changes the same property again queues a fresh node for the next
                            // pass.
                            accumulator.Remove( node );
                        }
                        else
                        {
                            // Nodes without a controller are dropped without being counted as
                            // handled.
                            accumulator.Remove( node );
                            continue;
                        }

                        property++;
                        PropertyPathPrefixTree raisedForPrefixes;
                        if ( propertyChanges == null )
                        {
                            propertyChanges = new Dictionary<INotifyPropertyChangedController, PropertyPathPrefixTree>( IdentityComparer<INotifyPropertyChangedController>.Instance );
                            raisedForPrefixes = new PropertyPathPrefixTree();
                            propertyChanges[descriptor.Controller] = raisedForPrefixes;
                        }
                        else if ( !propertyChanges.TryGetValue( descriptor.Controller, out raisedForPrefixes ) )
                        {
                            raisedForPrefixes = new PropertyPathPrefixTree();
                            propertyChanges[descriptor.Controller] = raisedForPrefixes;
                        }

                        // A path whose prefix was already raised is skipped. For example, if
                        // Address was raised first, Address.City is skipped, but in the opposite
                        // order both are raised.
                        if ( !raisedForPrefixes.ContainsPrefixOf( descriptor.PropertyPath ) )
                        {
                            raisedForPrefixes.Add( descriptor.PropertyPath );
                            try
                            {
                                result = true;
                                descriptor.RaiseEvent( );
                            }
                            catch
                            {
                                // cleanup the accumulator to avoid subsequent exceptions
                                var innerEnumerator = accumulator.GetNodeEnumerator( );
                                // When a handler throws, every remaining node is dropped except
                                // those whose instance is still on the stack and is not source.
                                // The next flush therefore does not raise the same queued changes
                                // again, and then the exception is rethrown.
                                while ( innerEnumerator.MoveNext( ) )
                                {
                                    node = innerEnumerator.Current;
                                    descriptor = node.Value;
                                    controller = descriptor.Controller;

                                    if ( controller != null )
                                    {
                                        if ( !ReferenceEquals( source, controller.Instance ) &&
                                             this.stackTrace.Any( el => ReferenceEquals( el, controller.Instance ) ) )
                                        {
                                            continue;
                                        }

                                        accumulator.Remove( node );
                                    }
                                    else
                                    {
                                        accumulator.Remove( node );
                                    }
                                }

                                throw;
                            }
                        }
                    }

                    // A pass that handled nothing, because the accumulator is empty or every node
                    // was deferred, ends the loop.
                    if ( property <= 0 )
                    {
                        break; // stop
                    }

                    // For example, a handler that sets a property on every call makes one
                    // non-empty pass after another. On the 65th pass of the flush, counting both
                    // accumulators, the loop breaks and the exception below is thrown.
                    loopCount++;
                    if ( loopCount > infiniteChangeLoopHeuristicDepth )
                    {
                        break; // infinite loop heuristic          
                    }
                }

                if ( loopCount > infiniteChangeLoopHeuristicDepth )
                {
                    throw new NotifyPropertyChangedOverflowException( "Possibly an infinite loop while raising PropertyChanged events." );
                }
            }
            finally
            {
                // The flag is cleared even if a handler threw or the overflow exception was
                // raised.
                this.AreEventsFiring = false;
            }

            return result;
        }

        /// <summary>
        /// Returns true only for the outermost call, when the level goes from 0 to 1.
        /// </summary>
        public bool SuspendEvents()
        {
            this.suspendLevel++;
            return suspendLevel == 1;
        }

        public bool ResumeEvents()
        {
            // Only the call that brings the level back to zero flushes anything and returns true;
            // inner resumes return false.
            this.suspendLevel--;

            if ( this.suspendLevel == 0 )
            {
                try
                {
                    foreach ( var record in this.suspendedPropertyChanges )
                    {
                        if ( record.ChildProperty )
                        {
                            this.ChildPropertyChangesAccumulator.AddProperty( record.Controller, record.PropertyPath, true, false );
                        }
                        else
                        {
                            this.PropertyChangesAccumulator.AddProperty( record.Controller, record.PropertyPath, false, false );
                        }
                    }

                    // The level is already zero here, so IsSuspended is false and RaiseAllEvents
                    // runs the flush.
                    this.RaiseAllEvents( );

                    return true;
                }
                finally
                {
                    // Both sets are cleared even when a handler throws, so the next suspension
                    // starts empty and controllers created during this one are treated normally
                    // again.
                    this.suspendedControllers.Clear( );
                    this.suspendedPropertyChanges.Clear( );
                }
            }
            else
            {
                return false;
            }
        }
    }
}
