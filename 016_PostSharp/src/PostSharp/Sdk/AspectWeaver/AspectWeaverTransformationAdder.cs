/*
 * Wraps each transformation that an aspect weaver instance adds to a target element between two
 * do-nothing marker transformations, so that transformations of different aspect instances are
 * ordered as groups. The first Add for a target puts an After marker and a Before marker into the
 * task's transformation instance collection and records whether that target's transformations are
 * commutative. Each transformation without preset dependencies then gets ordering dependencies on
 * those markers, followed by its own dependencies. When two markers of different weaver instances
 * stay unordered, the markers use ordering priority as the tie-break, guided by the recorded
 * commutativity flags.
 */
namespace PostSharp.Sdk.AspectWeaver
{
    using System.Collections.Generic;
    using PostSharp.Aspects.Dependencies;
    using PostSharp.Sdk.AspectInfrastructure;
    using PostSharp.Sdk.AspectWeaver.Dependencies;
    using PostSharp.Sdk.CodeModel;


    public sealed class AspectWeaverTransformationAdder
    {
        /// <summary>
        /// The weaver instance whose transformations this adder places; markers read its
        /// dependencies, priorities and display name through it.
        /// </summary>
        private readonly AspectWeaverInstance aspectWeaverInstance;

        // The class below is necessary because aspect instance ordering is a priority-restricted topological order.
        private class DependencyMarkerInstance : IDependencyTransformationInstance,
                                                 IStructuralTransformationInstance,
                                                 IAspectDependencyMarker,
                                                 IPriorityAwareDependencyObject,
                                                 IComparableAspectDependencyObject,
                                                 IDependencyFilter
        {
            /// <summary>
            /// Owning adder; when two markers have the same parent, they belong to one weaver
            /// instance and CompareTo leaves them unordered.
            /// </summary>
            private readonly AspectWeaverTransformationAdder parent;
            private readonly string position;
            private IEnumerable<AspectDependency> dependencies;

            public DependencyMarkerInstance( AspectWeaverTransformationAdder parent, string position, AspectDependencyTarget aspectDependencyTarget )
            {
                this.parent = parent;
                this.position = position;
                // Member-level markers take the weaver instance's ordinary dependencies and
                // type-level markers take its type-level dependencies, so the markers carry the
                // aspect's declared ordering constraints into the resolver.
                this.Dependencies = aspectDependencyTarget == AspectDependencyTarget.Default
                                        ? this.parent.aspectWeaverInstance.Dependencies
                                        : this.parent.aspectWeaverInstance.TypeLevelDependencies;
            }

            #region Implementation of ITransformationInstance


            /// <summary>
            /// Markers emit no code and serve only as ordering anchors; HasEffect agrees by
            /// returning false for every task kind.
            /// </summary>
            public void Implement( TransformationContext context )
            {
                // We do nothing here
            }

            public bool HasEffect( string taskKind )
            {
                return false;
            }

            #endregion

            public IEnumerable<AspectDependency> Dependencies
            {
                get { return this.dependencies; }
                private set { this.dependencies = value; }
            }

            public string GetDisplayName()
            {
                // Produces text such as "<aspect name>: Marker BEFORE (<ordering priority>)", with
                // the position upper-cased.
                return string.Format( "{1}: Marker {0} ({2})", this.position.ToUpperInvariant(),
                                      this.parent.aspectWeaverInstance.AspectWeaver.GetAspectDisplayName(),
                                      this.parent.aspectWeaverInstance.GetOrderingPriority() );
            }

            public bool IsCommutative
            {
                get { return true; }
            }

            /// <summary>
            /// Refines the resolver's order between this marker and another dependency object on a
            /// target element. A false result from the resolver is returned unchanged, and a
            /// definite Before or After is kept as is.
            /// </summary>
            public bool CompareTo( MetadataDeclaration targetElement, IAspectDependencyObject overdueObject, out AspectDependencyPosition order )
            {
                // Fail-early
                if (!AspectDependencyResolver.Compare( targetElement, this, overdueObject, out order ))
                    return false;

                // When one is Before and the other is Afer, do not check the remaining of the code.
                if (order != AspectDependencyPosition.Any)
                    return true;

                // If any trasformation is not specified, continue.
                DependencyMarkerInstance otherMarker = overdueObject as DependencyMarkerInstance;

                // Only an unresolved pair of markers from different adders gets a tie-break;
                // non-markers, this marker itself and its sibling marker stay at Any.
                if (otherMarker == null || ReferenceEquals(otherMarker, this) || ReferenceEquals(otherMarker.parent, this.parent))
                    return true;

                // If either adder recorded its transformations on this target as commutative, or
                // the resolver says the two commute, ordering priority decides. With this priority
                // at 5 and the other at 3 the result is After; 3 against 5, or two equal
                // priorities, give Before.
                if (this.parent.commutativeByTarget[targetElement] ||
                    otherMarker.parent.commutativeByTarget[targetElement] ||
                    AspectDependencyResolver.Commute(this, overdueObject))
                    order = (this.parent.aspectWeaverInstance.GetOrderingPriority() > otherMarker.parent.aspectWeaverInstance.GetOrderingPriority())
                                ? AspectDependencyPosition.After
                                : AspectDependencyPosition.Before;
                return true;
            }

            public AspectWeaver GetAspectWeaver()
            {
                return this.parent.aspectWeaverInstance.AspectWeaver;
            }

            public AspectWeaverInstance GetWeaverInstance()
            {
                return this.parent.aspectWeaverInstance;
            }

            public int Priority
            {
                get { return this.parent.aspectWeaverInstance.Priority; }
            }

            /// <summary>
            /// True only for another marker of the very same weaver instance, so a Before marker
            /// matches its After sibling and also any type-level markers of that instance.
            /// </summary>
            public bool MatchesDependency( IAspectDependencyObject other )
            {
                DependencyMarkerInstance transformationMarker = other as DependencyMarkerInstance;
                if (transformationMarker == null)
                {
                    return false;
                }
                else
                {
                    return ReferenceEquals( this.GetWeaverInstance(), transformationMarker.GetWeaverInstance() );
                }
            }
        }

        // A Boolean for each of the elements on which a transformation should be added. When this Boolean
        // is false, at least one transformation applier in non-commutative, and we should then use
        // non-commutative ordering.
        private readonly Dictionary<IMetadataDeclaration, bool> commutativeByTarget
            = new Dictionary<IMetadataDeclaration, bool>();

        // In add methods below, the reference to the aspect instance transformation marker 
        // is abstracted, because it depends on whether the dependencies
        // should be added the type level or as member level.

        private class AdderMarkerPair
        {
            /// <summary>
            /// The Before and After markers of one dependency level, together with the two ordering
            /// dependencies that tie a transformation to them.
            /// </summary>
            public readonly DependencyMarkerInstance BeforeMarker;
            public readonly DependencyMarkerInstance AfterMarker;

            public readonly AspectDependency BeforeDependency;
            public readonly AspectDependency AfterDependency;

            public AdderMarkerPair(AspectWeaverTransformationAdder parent, AspectDependencyTarget aspectDependencyTarget)
            {

                this.BeforeMarker = new DependencyMarkerInstance(parent, "Before", aspectDependencyTarget);
                this.AfterMarker = new DependencyMarkerInstance(parent, "After", aspectDependencyTarget);

                // Ordering dependency with position After on a condition built from the Before
                // marker; together with the next dependency it keeps a transformation between the
                // two markers.
                this.BeforeDependency = new AspectDependency(AspectDependencyAction.Order,
                                                             AspectDependencyPosition.After,
                                                             new PriorityDependencyCondition(this.BeforeMarker));

                this.AfterDependency = new AspectDependency(AspectDependencyAction.Order,
                                                            AspectDependencyPosition.Before,
                                                            new PriorityDependencyCondition(this.AfterMarker));
            }
        }

        /// <summary>
        /// Collection owned by the aspect infrastructure task; both markers and transformations are
        /// added to it.
        /// </summary>
        private readonly TransformationInstanceCollection transformationInstances;

        private readonly AdderMarkerPair instanceLevelMarkers;
        private readonly AdderMarkerPair typeLevelMarkers;

        internal AspectWeaverTransformationAdder( AspectWeaverInstance aspectWeaverInstance )
        {
            this.aspectWeaverInstance = aspectWeaverInstance;
            this.transformationInstances = this.aspectWeaverInstance.AspectWeaver.AspectInfrastructureTask.TransformationInstances;

            this.instanceLevelMarkers = new AdderMarkerPair(this, AspectDependencyTarget.Default);

            // For a weaver instance whose target element equals its own ParentType, the type-level
            // pair is the same object as the instance-level pair, so both dependency targets share
            // one set of markers.
            if (this.aspectWeaverInstance.TargetElement == aspectWeaverInstance.TargetElement.ParentType)
                this.typeLevelMarkers = this.instanceLevelMarkers;
            else
                this.typeLevelMarkers = new AdderMarkerPair(this, AspectDependencyTarget.Type);
        }


        /// <summary>
        /// Adds the shared NullTransformationInstance with no markers and no commutativity
        /// tracking.
        /// </summary>
        public void AddNullTransformation( IMetadataDeclaration targetElement )
        {
            this.transformationInstances.Add( targetElement, NullTransformationInstance.Instance );
        }

        /// <summary>
        /// Adds a fresh null transformation that carries its own display name and dependencies; it
        /// also bypasses the markers.
        /// </summary>
        public void AddNullTransformation( IMetadataDeclaration targetElement, string displayName, IEnumerable<AspectDependency> dependencies )
        {
            this.transformationInstances.Add( targetElement, new NullTransformationInstance( this.aspectWeaverInstance, displayName, dependencies ) );
        }

        public void Add( IMetadataDeclaration targetElement, AspectWeaverTransformationInstance transformation )
        {
            Add( targetElement, transformation, AspectDependencyTarget.Default );
        }


        public void Add( IMetadataDeclaration targetElement, AspectWeaverTransformationInstance transformation, AspectDependencyTarget aspectDependencyTarget )
        {
            // Any target value other than Default uses the type-level pair.
            AdderMarkerPair markers = (aspectDependencyTarget == AspectDependencyTarget.Default)
                                          ? instanceLevelMarkers
                                          : typeLevelMarkers;

            bool commutative;
            // The first transformation for a target registers the marker pair and seeds the
            // commutativity flag; the After marker is added before the Before marker.
            if (!commutativeByTarget.TryGetValue(targetElement, out commutative))
            {
                commutative = transformation.IsCommutative;

                this.transformationInstances.Add(targetElement, markers.AfterMarker);
                this.transformationInstances.Add(targetElement, markers.BeforeMarker);
                commutativeByTarget.Add(targetElement, commutative);
            }
            else
            {
                // Once any non-commutative transformation is seen, the flag stays false; later
                // commutative ones never set it back to true.
                if (commutative && !transformation.IsCommutative)
                {
                    this.commutativeByTarget[targetElement] = false;
                }
            }

            // Transformations whose dependencies are already set are added unchanged and are not
            // tied to the markers.
            if (!transformation.HasDependencies())
            {
                // With three own dependencies the array holds five: the two marker dependencies at
                // indexes 0 and 1, then the own dependencies copied from index 2.
                var instanceTransationInstanceDependencies = new AspectDependency[transformation.Transformation.Dependencies.Count + 2];
                instanceTransationInstanceDependencies[0] = markers.BeforeDependency;
                instanceTransationInstanceDependencies[1] = markers.AfterDependency;
                transformation.Transformation.Dependencies.CopyTo(instanceTransationInstanceDependencies, 2);
                transformation.SetDependencies(instanceTransationInstanceDependencies);
            }

            this.transformationInstances.Add( targetElement, transformation );
        }
    }
}
