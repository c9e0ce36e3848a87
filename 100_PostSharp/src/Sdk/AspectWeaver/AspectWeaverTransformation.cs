/*
 * Describes one kind of change an aspect weaver makes, holding its owning weaver, two dependency
 * collections and a set of named effects. The task properties read through the owning weaver, and
 * commutativity is derived from the effects set.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.AspectWeaver
{
    public abstract class AspectWeaverTransformation
    {
        /// <summary>
        /// Internal, so only this assembly can derive. All three collections start empty and have
        /// private setters, so subclasses fill them rather than replace them.
        /// </summary>
        internal AspectWeaverTransformation( AspectWeaver aspectWeaver )
        {
            this.AspectWeaver = aspectWeaver;
            this.Dependencies = new AspectDependencyCollection();
            this.TypeLevelDependencies = new AspectDependencyCollection();
            this.Effects = new Set<string>();
        }

        public abstract string GetDisplayName( Sdk.CodeModel.MethodSemantics semantic );
       
        public AspectWeaver AspectWeaver
        {
            get;
            private set;
        }

        public AspectWeaverTask AspectWeaverTask
        {
            get { return this.AspectWeaver.AspectWeaverTask; }
        }

        public AspectInfrastructureTask AspectInfrastructureTask
        {
            get { return this.AspectWeaver.AspectInfrastructureTask; }
        }

        public AspectDependencyCollection Dependencies
        {
            get;
            private set;
        }

        public AspectDependencyCollection TypeLevelDependencies
        {
            get;
            private set;
        }
        
        public Set<string> Effects
        {
            get;
            private set;
        }
        
        public virtual bool IsCommutative
        {
            // True only while no effect is declared; adding one effect makes it false unless a
            // subclass overrides.
            get { return this.Effects.Count == 0; }
        }
    }


}
