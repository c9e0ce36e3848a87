using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Constraints;
using PostSharp.Constraints.Internals;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Serialization;
using PostSharp.Extensibility;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Utilities;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Custom attribute that should be implemented by client components willing to be aggregated
    /// by the <see cref="AggregatableAttribute"/> aspect.
    /// </summary>
    /// <seealso href="@model"/>
    [Serializer(typeof(Serializer))]
    [MulticastAttributeUsage( MulticastTargets.Class, TargetTypeAttributes = MulticastAttributes.UserGenerated )]
    [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, typeof( AggregatableAttribute ) )]
    [HasConstraint]
    public abstract class AggregatableClientAttribute : InstanceLevelAspect, IAspectProvider, IAdviceProvider
    {
        private Type appliedOnType;
        [PNonSerialized] private AspectInitializationStatus initializationStatus;
        [PNonSerialized] private bool appliedToCurrentType;

        protected AggregatableClientAttribute()
        {
        }

        protected AggregatableClientAttribute( PortableFormatterConstructorContext context )
        {
        }
        
        [ImportMember( "VisitChildrenCore", Order = ImportMemberOrder.BeforeIntroductions )]
        [Internal]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Func<ChildVisitor, ChildVisitorOptions, object, bool> VisitChildrenMethod;

        [ImportMember( "OnChildAttached", Order = ImportMemberOrder.BeforeIntroductions )]
        [Internal]
        public Action<object, ChildInfo> OnChildAttachedBaseMethod;

        /// <summary>
        /// Advises the given object with the behaviors of the current aspect.
        /// </summary>
        /// <param name="obj">The object to be advised.</param>
        /// <returns><c>true</c> if the object has been advised, otherwise <c>false</c>.</returns>
        protected abstract bool Advise( object obj );

        /// <summary>
        /// Determines how the given child is handled when behaviors are propagated to children.
        /// </summary>
        /// <param name="child">The child object.</param>
        /// <param name="childInfo">Information about the child object and its relationship to its parent.</param>
        /// <returns><c>true</c> if the child is skipped, otherwise <c>false</c>.</returns>
        protected abstract bool IsEligibleChild( object child, ChildInfo childInfo );

        /// <summary>
        /// Indicates whether the specified aspect has been already initialized.
        /// </summary>
        protected AspectInitializationStatus InitializationStatus { get { return this.initializationStatus; } }

        /// <summary>
        /// Method executed after the constructor of the current object and before any other advice (notably the constructor itself).
        /// </summary>
        /// <param name="reason"></param>
        [Internal, DebuggerStepOverAspect, InitializeAspectInstanceAdvice]
        public void InitializeAspectInstance( AspectInitializationReason reason )
        {
            // Objects that support dynamic advice get this aspect's behaviours first, before the
            // applied type is compared or any status changes.
            if ( this.Instance is IDynamicallyAdvisable )
            {
                this.Advise( this.Instance );
            }


            // Determine whether the type of the current component should be enhanced.
            Type instanceType = ReflectionApiWrapper.GetTypeDefinition( this.Instance.GetType() );
            // Compares generic type definitions, so a derived instance gives false and only the
            // type the aspect was applied to adds behaviour to its children.
            this.appliedToCurrentType = this.appliedOnType == instanceType;

            // Advise the caller that this instance has been initialized.
            this.initializationStatus = AspectInitializationStatus.Initialized;


            // Constructor and deserialization paths skip OnInstanceConstructed here, because it
            // runs later through its own advice or through OnDeserialization.
            switch ( reason )
            {
                case AspectInitializationReason.Constructor:
                case AspectInitializationReason.Deserialization:
                    break;

                default:
                    this.OnInstanceConstructed();
                    break;
            }
        }

        /// <summary>
        /// Method executed after the constructor of the current object, but after the constructor of any inheriting object.
        /// </summary>
        /// <param name="reason"></param>
        [DebuggerStepOverAspect, OnAspectsInitializedAdvice(LinesOfCodeAvoided = 0)]
        public void OnAspectsInitialized( AspectInitializationReason reason )
        {
            // Replays OnChildAttached for every child already present, parent surrogates included,
            // so children set during construction still get behaviours propagated to them.
            this.VisitChildrenMethod(RaiseOnChildAttached, ChildVisitorOptions.IncludeParentSurrogates, this);
        }

        private static bool RaiseOnChildAttached( object child, ChildInfo childInfo, object state )
        {
            ( (AggregatableClientAttribute) state ).OnChildAttached( child, childInfo );
            // Returning true keeps the visit going across all children.
            return true;
        }

        /// <summary>
        /// Called after the aspect has been fully initialized but before any other initialization advice, including the constructors
        /// of the current object and of objects derived from the current object.
        /// </summary>
        [DebuggerStepOverAspect, OnInstanceConstructedAdvice(LinesOfCodeAvoided = 0)]
        public virtual void OnInstanceConstructed()
        {
            // OnDeserialization checks this status to avoid running construction logic twice.
            this.initializationStatus = AspectInitializationStatus.Constructed;
        }
        


        /// <summary>
        /// Gets the type of the parent object while the aspect is going to be compiled (build time only).
        /// </summary>
        /// <param name="type">Type of the object that will be later associated with the current aspect instance.</param>
        /// <param name="aspectInfo">Compile-time-only information about the current aspect instance.</param>
        /// <remarks>
        /// <para>This method is invoked once, at build time, regardless the number of instances of the current 
        /// aspect that are later created at run time. The value set at build time is later unchanged and immutable.
        /// </para>
        /// </remarks>
        public override void CompileTimeInitialize( Type type, AspectInfo aspectInfo )
        {
            // Saved at build time and serialized with the aspect; appliedToCurrentType is compared
            // with it at run time.
            this.appliedOnType = type;
        }

        

        /// <summary>
        /// Indicates if the current object is an instance of the type to which the current aspect was applied. 
        /// If this object is an instance of a derived type, then this property returns <c>false</c>.
        /// </summary>
        protected bool AppliedToCurrentType
        {
            get { return this.appliedToCurrentType; }
        }

        #region IAggregatable implementation
        /// <summary>
        /// Method invoked after a child object has been attached to the current object.
        /// </summary>
        /// <param name="child">The child object that was attached to the current object.</param>
        /// <param name="childInfo">Information about the child object and its relationship to its parent.</param>
        [Internal, DebuggerStepOverAspect, IntroduceMember( IsVirtual = true, OverrideAction = MemberOverrideAction.Ignore, Visibility = Visibility.Family, LinesOfCodeAvoided = 0 )]
        public void OnChildAttached( object child, ChildInfo childInfo )
        {
            // The imported base implementation runs first so inherited handling comes before
            // propagation.
            this.OnChildAttachedBaseMethod?.Invoke( child, childInfo );

            // On instances of derived types, propagation is left to the aspect applied to that
            // type, so it does not happen twice.
            if (!appliedToCurrentType)
            {
                return;
            }

            if ( childInfo.RelationshipInfo.PropagateBehaviors )
            {
                this.AdviseRecursive( child, childInfo );
            }

        }

        /// <summary>
        /// The signature matches ChildVisitor, so this method can also serve as the visitor for
        /// nested children. It always returns true, so a failing or ineligible child never stops
        /// the walk over its siblings.
        /// </summary>
        private bool AdviseRecursive( object child, ChildInfo childInfo, object state = null )
        {
            // Skip this component if it is not interesting.
            if ( child == null || this.IsEligibleChild( child, childInfo ) )
            {
                // Despite its name, a true result from IsEligibleChild means the child is skipped,
                // as the abstract member's documentation states.
                return true;
            }

            if ( child is IDynamicallyAdvisable advisable )
            {
                if ( this.Advise( child ) )
                {
                    // Advise all its children.
                    if ( childInfo.RelationshipInfo.PropagateBehaviorsToItems )
                    {
                        var sousComposant = child.QueryInterface<IAggregatable>();
                        // Recurses only when the child is a real Child of its parent; references
                        // and surrogates are not entered.
                        if ( sousComposant != null && sousComposant.ParentRelationship == RelationshipKind.Child )
                        {
                            sousComposant.VisitChildren( this.AdviseRecursive, ChildVisitorOptions.None, null );
                        }
                    }
                }
            }
            else
            {
                // Children that cannot be advised go to OnAdviseChildFailed, which throws unless a
                // derived class overrides it.
                this.OnAdviseChildFailed( child );
            }

            return true;
        }


        /// <summary>
        /// Method invoked on the root object when it attempts to add children of a type not supporting child aggregation.
        /// </summary>
        /// <param name="child">The child of a type not supporting child aggregation.</param>
        protected virtual void OnAdviseChildFailed( object child )
        {
            throw new InvalidOperationException( string.Format( CultureInfo.InvariantCulture, "An object of type {0} cannot be the child of an object enhanced with the {1} aspect.",
                child.GetType(), this.GetType().Name ) );
        }
        #endregion

        [ExplicitCrossPackageInternal]
        internal virtual bool LegacyMode => false;

        IEnumerable<AspectInstance> IAspectProvider.ProvideAspects(object targetElement)
        {
            return ProvideAspects((Type) targetElement);
        }

        /// <summary>
        /// Method invoked at build time to get the list of aspects to be applied on the current target element.
        /// </summary>
        /// <param name="targetType">The type to which the current aspect is statically applied.</param>
        /// <returns>An enumerable of <see cref="AspectInstance"/>.</returns>
        protected virtual IEnumerable<AspectInstance> ProvideAspects(Type targetType)
        {
            // Makes sure the Aggregatable aspect is present on the target type, since this client
            // depends on it.
            return AggregatableAspectProvider.RequireAggregatableAspect(targetType, LegacyMode, null);
        }

        /// <summary>
        /// Method invoked at build time to get the list of aspects to be applied on a given element.
        /// </summary>
        /// <param name="targetElement">The type to which the current aspect is applied.</param>
        /// <returns>A list of advice instances.</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public virtual IEnumerable<AdviceInstance> ProvideAdvices(object targetElement)
        {
            Type type = (Type) targetElement;
            // Deserialization hooks are added only for serializable or data-contract types; other
            // types get no advice.
            if (SerializationHelpers.IsSerializable(type) || SerializationHelpers.IsDataContract(type))
            {
                yield return new IntroduceMethodAdviceInstance(
                    typeof(AggregatableClientAttribute).GetMethod(nameof(OnDeserialization), new[] { typeof(object) }),
                    Visibility.Public,
                    true,
                    MemberOverrideAction.Ignore
                );
                yield return new ImportMethodAdviceInstance(
                    typeof(AggregatableClientAttribute).GetField(nameof(OnDeserializationBaseMethod)),
                    nameof(OnDeserialization),
                    false,
                    ImportMemberOrder.BeforeIntroductions
                );
            }
        }

        /// <summary>
        /// Occurs after the object has been completely deserialized.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <remarks>
        /// <para>This event must be called by the inherited types.</para>
        /// </remarks>
        [Internal, EditorBrowsable( EditorBrowsableState.Never )]
        public void OnDeserialization(object sender)
        {
            // Skips the work when construction already ran, so a second call has no effect.
            if ( this.initializationStatus != AspectInitializationStatus.Constructed )
            {
                this.OnDeserializationBaseMethod?.Invoke(sender);
                
                // Fall back to the regular OnInstanceConstructed behavior.
                this.OnInstanceConstructed();
            }
        }
        [Internal, EditorBrowsable( EditorBrowsableState.Never )]
        public Action<object> OnDeserializationBaseMethod;

        /// <summary>
        /// Serializer for <see cref="AggregatableClientAttribute"/>. Invoked by the PostSharp Framework.
        /// </summary>
        /// <exclude />
        public class Serializer : ReferenceTypeSerializer
        {
            /// <summary>
            /// Initializes a new <see cref="Serializer"/>.
            /// </summary>
            public Serializer()
            {
            }

            /// <inheritdoc />
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                AggregatableClientAttribute attribute = (AggregatableClientAttribute) obj;

                initializationArguments.SetValue(nameof(AggregatableClientAttribute.appliedOnType),
                    attribute.appliedOnType, "PostSharp.Patterns.Model.AggregatableClientAttribute");
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                AggregatableClientAttribute attribute = (AggregatableClientAttribute) obj;

                attribute.appliedOnType = initializationArguments.GetValue<Type>(nameof(AggregatableClientAttribute.appliedOnType),
                    "PostSharp.Patterns.Model.AggregatableClientAttribute");
            }

            /// <inheritdoc />
            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                // Instances are never created through this serializer; it only writes and reads
                // fields of an existing aspect.
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Indicates the initialization state of the aspect.
        /// </summary>
        protected enum AspectInitializationStatus
        {
            /// <summary>
            /// Default value, indicates that the aspect has never been initialized.
            /// </summary>
            Uninitialized = 0,
            /// <summary>
            /// Indicates that the aspect has been initialized.
            /// </summary>
            Initialized = 1,
            /// <summary>
            /// Indicates that the aspect has been initialized and <see cref="AggregatableClientAttribute.OnInstanceConstructed"/> has been called.
            /// </summary>
            Constructed = 2,
            /// <summary>
            /// Not used.
            /// </summary>
            Finalizing = 3
        }
    }
}
