using System.Collections.Generic;
using PostSharp.Sdk.AspectWeaver;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// Transformation instance that has no effect.
    /// </summary>
    public sealed class NullTransformationInstance : IDependencyTransformationInstance, IStructuralTransformationInstance, ITransformationInstance, IAspectDependencyMarker, Sdk.AspectWeaver.Dependencies.IPriorityAwareDependencyObject, IAspectDependencyObject
    {
        /// <summary>
        /// Reference to a static instance of the <see cref="NullTransformationInstance"/>.
        /// </summary>
        public static readonly IDependencyTransformationInstance Instance = new NullTransformationInstance(null, null, null);
        private readonly string displayName;
        private readonly AspectWeaverInstance aspectWeaverInstance;
        private IEnumerable<AspectDependency> dependencies;

        internal NullTransformationInstance(AspectWeaverInstance aspectWeaverInstance, string displayName, IEnumerable<AspectDependency> dependencies)
        {
            this.displayName = displayName;
            this.Dependencies = dependencies;
            this.aspectWeaverInstance = aspectWeaverInstance;
        }

        /// <summary>
        /// Transformation dependencies and dependants.
        /// </summary>
        public IEnumerable<AspectDependency> Dependencies
        {
            get
            {
                return this.dependencies;
            }
            private set
            {
                this.dependencies = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this transformation is commutative,
        /// i.e. whether its order of introduction can be swaped with another commutative transformations.
        /// </summary>
        public bool IsCommutative
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the display name of this transformation instance used for verbose execution tracing.
        /// </summary>
        public string GetDisplayName()
        {
            return this.displayName ?? "<null>";
        }
        void IStructuralTransformationInstance.Implement(TransformationContext context)
        {
        }

        /// <summary>Returns <b>false</b>.</summary>
        public bool HasEffect(string effect)
        {
            return false;
        }

        int Sdk.AspectWeaver.Dependencies.IPriorityAwareDependencyObject.Priority
        {
            get { return this.aspectWeaverInstance.Priority; }
        }

        AspectWeaverInstance IAspectDependencyMarker.AspectWeaverInstance
        {
            get { return this.aspectWeaverInstance; }
        }
    }
}
