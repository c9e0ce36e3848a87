#region using directives

using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

#endregion

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Base class for objects representing transformations done by aspect weavers and ready to be applied.
    /// </summary>
    public abstract class AspectWeaverTransformation
    {
        private AspectWeaver aspectWeaver;
        private AspectDependencyCollection dependencies;
        private AspectDependencyCollection typeLevelDependencies;
        private Set<string> effects;

        internal AspectWeaverTransformation( AspectWeaver aspectWeaver )
        {
            this.AspectWeaver = aspectWeaver;
            this.Dependencies = new AspectDependencyCollection();
            this.TypeLevelDependencies = new AspectDependencyCollection();
            this.Effects = new Set<string>();
        }

        /// <summary>
        /// Gets the <see cref="PostSharp.Sdk.AspectWeaver.AspectWeaver"/> that created the current instance.
        /// </summary>
        public AspectWeaver AspectWeaver
        {
            get { return this.aspectWeaver; }
            private set { this.aspectWeaver = value; }
        }

        /// <summary>
        /// Gets the <see cref="AspectWeaverTask"/> executed by <see cref="AspectWeaver"/>.
        /// </summary>
        public AspectWeaverTask AspectWeaverTask
        {
            get { return this.AspectWeaver.AspectWeaverTask; }
        }

        /// <summary>
        /// Gets the <see cref="AspectInfrastructureTask"/> executed by <see cref="AspectWeaver"/>.
        /// </summary>
        public AspectInfrastructureTask AspectInfrastructureTask
        {
            get { return this.AspectWeaver.AspectInfrastructureTask; }
        }

        /// <summary>
        /// Gets the list of dependencies of the current transformation.
        /// </summary>
        public AspectDependencyCollection Dependencies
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

        public AspectDependencyCollection TypeLevelDependencies
        {
            get
            {
                return this.typeLevelDependencies;
            }
            private set
            {
                this.typeLevelDependencies = value;
            }
        }

        public Set<string> Effects
        {
            get { return this.effects; }
            private set { this.effects = value; }
        }

        public virtual bool IsCommutative
        {
            get { return this.Effects.Count == 0; }
        }

        public abstract string GetDisplayName( MethodSemantics semantic );
    }
}
