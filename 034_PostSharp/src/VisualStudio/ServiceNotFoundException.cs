/*
 * Exception type that hands its aggregation and immutability behavior to two aspect objects,
 * aggregatableAspect and immutableAspect, taken from ServiceNotFoundExceptionAspectBinding. Every
 * constructor fills whichever of these fields is still null. The non-serialization constructors
 * then initialize the aspects and, when the depth argument is zero, fire OnInstanceConstructed.
 * IAggregatable and IAttachable members forward to aggregatableAspect, while IThreadAware members
 * and the OnSerializing and OnDeserialization callbacks forward to immutableAspect. Both fields
 * are excluded from serialization, so the serialization constructor reassigns them and
 * OnDeserializing re-initializes the aspects.
 */
using System;
using PostSharp.Aspects.Internals;
using PostSharp.Constraints;
using PostSharp.ImplementationDetails.AspectBindings;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio
{
    [Serializable]
    [HasOnInstanceConstructed]
    [Immutable( AttributeId = 3092310995836658883L, AttributePriority = 268435456 )]
    public partial class ServiceNotFoundException : Exception, IAttachable, System.Runtime.Serialization.IDeserializationCallback, IImmutable
    {
        #region Constructors

        /// <summary>
        /// Used on deserialization. The aspect fields are [NonSerialized] and so start out null,
        /// and they are reassigned from the binding here. This constructor calls neither
        /// InitializeAspectsCore nor OnInstanceConstructed; initialization on this path comes from
        /// OnDeserializing with the Deserialize reason.
        /// </summary>
        protected ServiceNotFoundException( System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context ) : base( info, context )
        {
            if ( this.aggregatableAspect == null )
            {
                this.aggregatableAspect = ServiceNotFoundExceptionAspectBinding.AggregatableAspect;
            }

            if ( this.immutableAspect == null )
            {
                this.immutableAspect = ServiceNotFoundExceptionAspectBinding.ImmutableAspect;
            }
        }

        /// <summary>
        /// Aspects are initialized in every case; the depth argument only decides whether this call
        /// fires OnInstanceConstructed.
        /// </summary>
        protected ServiceNotFoundException( PostSharp.Aspects.ConstructorDepth __depth )
        {
            if ( this.aggregatableAspect == null )
            {
                this.aggregatableAspect = ServiceNotFoundExceptionAspectBinding.AggregatableAspect;
            }

            if ( this.immutableAspect == null )
            {
                this.immutableAspect = ServiceNotFoundExceptionAspectBinding.ImmutableAspect;
            }

            this.InitializeAspectsCore( PostSharp.Aspects.Advices.AspectInitializationReason.Constructor );
            // OnInstanceConstructed runs only when __depth.IsZero, and always after
            // InitializeAspectsCore has run.
            if ( __depth.IsZero )
            {
                this.OnInstanceConstructed();
            }
        }

        /// <summary>
        /// Follows the same sequence as the depth-only constructor, with the message passed on to
        /// Exception.
        /// </summary>
        protected ServiceNotFoundException( string message, PostSharp.Aspects.ConstructorDepth __depth ) : base(
            message )
        {
            if ( this.aggregatableAspect == null )
            {
                this.aggregatableAspect = ServiceNotFoundExceptionAspectBinding.AggregatableAspect;
            }

            if ( this.immutableAspect == null )
            {
                this.immutableAspect = ServiceNotFoundExceptionAspectBinding.ImmutableAspect;
            }

            this.InitializeAspectsCore( PostSharp.Aspects.Advices.AspectInitializationReason.Constructor );
            if ( __depth.IsZero )
            {
                this.OnInstanceConstructed();
            }
        }

        /// <summary>
        /// Follows the same sequence again, keeping both the message and the inner exception on the
        /// base Exception.
        /// </summary>
        protected ServiceNotFoundException( string message, Exception inner,
            PostSharp.Aspects.ConstructorDepth __depth ) : base( message, inner )
        {
            if ( this.aggregatableAspect == null )
            {
                this.aggregatableAspect = ServiceNotFoundExceptionAspectBinding.AggregatableAspect;
            }

            if ( this.immutableAspect == null )
            {
                this.immutableAspect = ServiceNotFoundExceptionAspectBinding.ImmutableAspect;
            }

            this.InitializeAspectsCore( PostSharp.Aspects.Advices.AspectInitializationReason.Constructor );
            if ( __depth.IsZero )
            {
                this.OnInstanceConstructed();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Child detachment is handled by aggregatableAspect, while child attachment below goes to
        /// immutableAspect.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        protected virtual void OnChildDetached( object child, ChildInfo childInfo )
        {
            this.aggregatableAspect.OnChildDetached( child, childInfo );
        }

        [DebuggerTargetMethod( 0x060000CE )]
        [DebuggerAspectGeneratedCode]
        protected virtual void OnChildAttached( object child, ChildInfo childInfo )
        {
            // Attachment is routed to immutableAspect. The private AggregatableOnChildAttached
            // further down sends the same callback to aggregatableAspect instead.
            this.immutableAspect.OnChildAttached( child, childInfo );
        }

        [Internal( AttributeId = 978884381224616992L )]
        [DebuggerAspectGeneratedCode]
        protected virtual AggregatableAttribute __GetCanonicalAggregatableAttribute()
        {
            return this.aggregatableAspect.__GetCanonicalAggregatableAttribute();
        }

        [DebuggerTargetMethod( 0x060000CF )]
        [DebuggerAspectGeneratedCode]
        public virtual void OnDeserialization( object sender )
        {
            // Public because it implements IDeserializationCallback. It runs once the whole object
            // graph is deserialized and passes the notification to immutableAspect.
            this.immutableAspect.OnDeserialization( sender );
        }

        [DebuggerAspectGeneratedCode]
        [DebuggerTargetMethod( 0x060000D0 )]
        protected virtual void OnParentChanged()
        {
            this.immutableAspect.OnParentChanged();
        }

        [DebuggerAspectGeneratedCode]
        protected virtual void OnAncestorChanged( AncestorChangedEventArgs args )
        {
            this.aggregatableAspect.OnAncestorChanged( args );
        }

        [DebuggerAspectGeneratedCode]
        protected virtual bool VisitChildrenCore( ChildVisitor visitor, ChildVisitorOptions options, object state )
        {
            // VisitChildrenCore and VisitChildren both forward unchanged to aggregatableAspect and
            // pass its boolean result back.
            return this.aggregatableAspect.VisitChildrenCore( visitor, options, state );
        }

        [DebuggerAspectGeneratedCode]
        protected virtual bool VisitChildren( ChildVisitor visitor, ChildVisitorOptions options, object state )
        {
            return this.aggregatableAspect.VisitChildren( visitor, options, state );
        }

        [Internal( AttributeId = -9126100458023337071L )]
        [DebuggerAspectGeneratedCode]
        protected virtual ThreadAwareAttribute __GetThreadAwareImpl()
        {
            return this.immutableAspect.__GetThreadAwareImpl();
        }

        #endregion

        #region Property implementations

        #region PostSharp.Patterns.Model.IAggregatable.Parent

        /// <summary>
        /// Parent, ParentRelationship and the two events are answered by aggregatableAspect; the
        /// exception keeps no parent state of its own.
        /// </summary>
        object IAggregatable.Parent
        {
            [DebuggerAspectGeneratedCode]
            get { return ( (IAggregatable) this.aggregatableAspect ).Parent; }
        }

        #endregion
        #region PostSharp.Patterns.Threading.IThreadAware.ConcurrencyController

        /// <summary>
        /// The concurrency controller comes from immutableAspect, the only source of IThreadAware
        /// state here.
        /// </summary>
        IConcurrencyController IThreadAware.ConcurrencyController
        {
            [DebuggerAspectGeneratedCode]
            get { return ( (IThreadAware) this.immutableAspect ).ConcurrencyController; }
        }

        #endregion
        #endregion

        #region Interface implementations

        #region PostSharp.Patterns.Threading.IThreadAware

        [DebuggerAspectGeneratedCode]
        void IThreadAware.OnParentControllerChanged( IConcurrencyController parentController )
        {
            ( (IThreadAware) this.immutableAspect ).OnParentControllerChanged( parentController );
        }

        #endregion

        #region PostSharp.Patterns.Model.IAttachable

        [DebuggerAspectGeneratedCode]
        bool IAttachable.AttachToParent( RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState )
        {
            // Attach and detach results come straight from aggregatableAspect, so the exception's
            // place in an object tree is tracked there.
            return ( (IAttachable) this.aggregatableAspect ).AttachToParent( relationshipInfo, attacher, attacherState );
        }

        [DebuggerAspectGeneratedCode]
        bool IAttachable.DetachFromParent()
        {
            return ( (IAttachable) this.aggregatableAspect ).DetachFromParent();
        }

        #endregion

        #region PostSharp.Patterns.Model.IAggregatable

        event EventHandler IAggregatable.ParentChanged
        {
            [DebuggerAspectGeneratedCode]
            add { ( (IAggregatable) this.aggregatableAspect ).ParentChanged += value; }
            [DebuggerAspectGeneratedCode]
            remove { ( (IAggregatable) this.aggregatableAspect ).ParentChanged -= value; }
        }

        event EventHandler<AncestorChangedEventArgs> IAggregatable.AncestorChanged
        {
            [DebuggerAspectGeneratedCode]
            add { ( (IAggregatable) this.aggregatableAspect ).AncestorChanged += value; }
            [DebuggerAspectGeneratedCode]
            remove { ( (IAggregatable) this.aggregatableAspect ).AncestorChanged -= value; }
        }

        RelationshipKind IAggregatable.ParentRelationship
        {
            [DebuggerAspectGeneratedCode]
            get { return ( (IAggregatable) this.aggregatableAspect ).ParentRelationship; }
        }

        [DebuggerAspectGeneratedCode]
        bool IAggregatable.VisitChildren( ChildVisitor visitor, [System.Runtime.InteropServices.Optional] ChildVisitorOptions options, [System.Runtime.InteropServices.Optional] object state )
        {
            return ( (IAggregatable) this.aggregatableAspect ).VisitChildren( visitor, options, state );
        }

        #endregion

        #endregion

        #region Custom attributes

        [System.Runtime.Serialization.OnSerializing]
        [DebuggerAspectGeneratedCode]
        private void OnSerializing( System.Runtime.Serialization.StreamingContext streamingContext )
        {
            // The formatter calls this before writing the object, letting immutableAspect act
            // before the state is captured.
            this.immutableAspect.OnSerializing( streamingContext );
        }

        #endregion

        #region PostSharp.Aspects.TrivialInstanceTagProvider Members

        [DebuggerAspectGeneratedCode]
        protected virtual void InitializeAspects()
        {
            // Re-initializes the aspects on request, using the Manual reason rather than
            // Constructor.
            this.InitializeAspectsCore( PostSharp.Aspects.Advices.AspectInitializationReason.Manual );
        }

        [DebuggerAspectGeneratedCode]
        [System.Runtime.Serialization.OnDeserializing]
        public void OnDeserializing( System.Runtime.Serialization.StreamingContext streamingContext )
        {
            // Runs before field data is restored and initializes the aspects with the Deserialize
            // reason, the step the serialization constructor leaves out.
            this.InitializeAspectsCore( PostSharp.Aspects.Advices.AspectInitializationReason.Deserialize );
        }

        [DebuggerAspectGeneratedCode]
        protected virtual object MemberwiseClone()
        {
            // base.MemberwiseClone copies every field, so the clone starts out sharing this
            // instance's two aspect objects. It is then re-initialized with the Clone reason, and
            // each OnCloned call receives the source's aspect so the clone's aspects can adjust.
            var clone = (ServiceNotFoundException) base.MemberwiseClone();
            clone.InitializeAspectsCore( PostSharp.Aspects.Advices.AspectInitializationReason.Clone );
            clone.aggregatableAspect.OnCloned( this.aggregatableAspect );
            clone.immutableAspect.OnCloned( this.immutableAspect );
            return clone;
        }

        [DebuggerAspectGeneratedCode]
        protected virtual void OnInstanceConstructed()
        {
            this.aggregatableAspect.OnInstanceConstructed();
            this.immutableAspect.OnInstanceConstructed();
        }

        #endregion

        /// <summary>
        /// These three private helpers send the child-attached, deserialization and parent-changed
        /// callbacks to aggregatableAspect. The virtual methods with the same callbacks above send
        /// them to immutableAspect.
        /// </summary>
        [DebuggerSourceMethod( 0x060000BC )]
        private void AggregatableOnChildAttached( object child, ChildInfo childInfo )
        {
            this.aggregatableAspect.OnChildAttached( child, childInfo );
        }

        [DebuggerSourceMethod( 0x060000BE )]
        private void AggregatableOnDeserialization( object sender )
        {
            this.aggregatableAspect.OnDeserialization( sender );
        }

        [DebuggerSourceMethod( 0x060000BF )]
        private void AggregatableOnParentChanged()
        {
            this.aggregatableAspect.OnParentChanged();
        }

        #region Promoted fields

        /// <summary>
        /// Excluded from serialization, so it must be reassigned after deserialization; the
        /// serialization constructor does this from the binding.
        /// </summary>
        [NonSerialized]
        private ImmutableAttribute immutableAspect;

        #endregion

        #region Initialization methods

        [DebuggerAspectGeneratedCode]
        static ServiceNotFoundException()
        {
            // The static constructor runs before any instance is created, so the binding is
            // initialized before the constructors read its AggregatableAspect and ImmutableAspect.
            ServiceNotFoundExceptionAspectBinding.Initialize();
        }

        #endregion

        /// <summary>
        /// Target of the IAggregatable and IAttachable forwarding; the constructors fill it only if
        /// it is still null.
        /// </summary>
        [NonSerialized]
        private AggregatableAttribute aggregatableAspect;
    }
}
