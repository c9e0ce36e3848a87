using System.Collections.Generic;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Adds the transformations of an <see cref="AspectWeaverInstance"/> to the aspect infrastructure. On each element,
    /// the transformations of an aspect instance stand between two markers (<see cref="AspectWeaverInstanceMarker"/>)
    /// that carry the dependencies of the aspect, so that the transformations of one aspect are ordered together.
    /// </summary>
    public sealed class AspectWeaverTransformationAdder
    {
        private readonly AspectWeaverInstance aspectWeaverInstance;
        private readonly TransformationInstanceCollection transformationInstances;
        private readonly Dictionary<IMetadataDeclaration, bool> commutativeByTarget = new Dictionary<IMetadataDeclaration, bool>();
        private readonly MarkerPair instanceLevelMarkers;
        private readonly MarkerPair typeLevelMarkers;

        internal AspectWeaverTransformationAdder( AspectWeaverInstance aspectWeaverInstance )
        {
            this.aspectWeaverInstance = aspectWeaverInstance;
            this.transformationInstances = aspectWeaverInstance.AspectWeaver.AspectInfrastructureTask.TransformationInstances;

            this.instanceLevelMarkers = new MarkerPair( aspectWeaverInstance, AspectDependencyTarget.Default );

            // On a type-level aspect, the type-level dependencies are the dependencies of the aspect.
            this.typeLevelMarkers = aspectWeaverInstance.TargetElement == aspectWeaverInstance.TargetElement.ParentType
                ? this.instanceLevelMarkers
                : new MarkerPair( aspectWeaverInstance, AspectDependencyTarget.Type );
        }

        public void AddNullTransformation( IMetadataDeclaration targetElement )
        {
            this.transformationInstances.Add( targetElement, NullTransformationInstance.Instance );
        }

        public void AddNullTransformation( IMetadataDeclaration targetElement, string displayName, IEnumerable<AspectDependency> dependencies )
        {
            this.transformationInstances.Add( targetElement, new NullTransformationInstance( this.aspectWeaverInstance, displayName, dependencies ) );
        }

        public void Add( IMetadataDeclaration targetElement, AspectWeaverTransformationInstance transformation )
        {
            this.Add( targetElement, transformation, AspectDependencyTarget.Default );
        }

        public void Add( IMetadataDeclaration targetElement, AspectWeaverTransformationInstance transformation, AspectDependencyTarget aspectDependencyTarget )
        {
            MarkerPair markers = aspectDependencyTarget == AspectDependencyTarget.Default ? this.instanceLevelMarkers : this.typeLevelMarkers;

            if ( !this.commutativeByTarget.TryGetValue( targetElement, out bool commutative ) )
            {
                // The first transformation of the instance on this element brings the markers.
                this.transformationInstances.Add( targetElement, markers.AfterMarker );
                this.transformationInstances.Add( targetElement, markers.BeforeMarker );
                this.commutativeByTarget.Add( targetElement, transformation.IsCommutative );
            }
            else if ( commutative && !transformation.IsCommutative )
            {
                this.commutativeByTarget[targetElement] = false;
            }

            if ( !transformation.HasDependencies )
            {
                List<AspectDependency> dependencies = new List<AspectDependency>( transformation.Transformation.Dependencies.Count + 2 )
                {
                    markers.BeforeDependency,
                    markers.AfterDependency
                };
                dependencies.AddRange( transformation.Transformation.Dependencies );
                transformation.SetDependencies( dependencies );
            }

            this.transformationInstances.Add( targetElement, transformation );
        }

        private sealed class MarkerPair
        {
            public readonly AspectWeaverInstanceMarker BeforeMarker;
            public readonly AspectWeaverInstanceMarker AfterMarker;
            public readonly AspectDependency BeforeDependency;
            public readonly AspectDependency AfterDependency;

            public MarkerPair( AspectWeaverInstance aspectWeaverInstance, AspectDependencyTarget target )
            {
                this.BeforeMarker = new AspectWeaverInstanceMarker( aspectWeaverInstance, "Before", target );
                this.AfterMarker = new AspectWeaverInstanceMarker( aspectWeaverInstance, "After", target );

                // A transformation comes after the Before marker and before the After marker.
                this.BeforeDependency = new AspectDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, new MarkerCondition( this.BeforeMarker ) );
                this.AfterDependency = new AspectDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, new MarkerCondition( this.AfterMarker ) );
            }
        }

        /// <summary>
        /// Matches one marker.
        /// </summary>
        private sealed class MarkerCondition : AspectDependencyCondition
        {
            private readonly AspectWeaverInstanceMarker marker;

            public MarkerCondition( AspectWeaverInstanceMarker marker )
            {
                this.marker = marker;
            }

            public override bool Match( IAspectDependencyObject left, IAspectDependencyObject right ) => right == this.marker;

            public override string FormatCondition( IAspectDependencyObject right ) => this.marker.GetDisplayName();
        }
    }
}
