using System.Collections.Generic;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Dependencies;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// A transformation that changes nothing: it stands for an aspect on an element (its dependencies order the
    /// aspect among the others) where the aspect has nothing to weave.
    /// </summary>
    public sealed class NullTransformationInstance : IDependencyTransformationInstance, IStructuralTransformationInstance,
                                                     IAspectInstanceAwareDependencyObject
    {
        /// <summary>
        /// The instance without aspect and dependencies (left out before ordering).
        /// </summary>
        public static readonly IDependencyTransformationInstance Instance = new NullTransformationInstance( null, null, null );

        private readonly string displayName;

        internal NullTransformationInstance( AspectWeaverInstance aspectWeaverInstance, string displayName, IEnumerable<AspectDependency> dependencies )
        {
            this.AspectWeaverInstance = aspectWeaverInstance;
            this.displayName = displayName;
            this.Dependencies = dependencies == null ? null : new List<AspectDependency>( dependencies );
        }

        public IList<AspectDependency> Dependencies { get; }

        public bool IsCommutative => true;

        public string GetDisplayName() => this.displayName ?? "<null>";

        public bool HasEffect( string effect ) => false;

        void IStructuralTransformationInstance.Implement( TransformationContext context )
        {
        }

        public int Priority => this.AspectWeaverInstance?.Priority ?? 0;

        public AspectWeaverInstance AspectWeaverInstance { get; }
    }
}
