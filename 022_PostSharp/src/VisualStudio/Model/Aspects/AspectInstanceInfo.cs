/*
 * Describes one aspect instance, identified by a string id, with the code location it was defined
 * on and the targets it applies to. An instance may start unresolved and later be bound to a
 * declaration exactly once. Removing an instance cascades upward, so the parent aspect is dropped
 * when no instances remain.
 */
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public class AspectInstanceInfo
    {
        private readonly AspectTargetInfoCollection targets = new AspectTargetInfoCollection();

        public AspectInstanceInfo( AspectInfo aspect, ICodeLocation definedOn, string id, bool resolved )
        {
            this.Aspect = aspect;
            this.DefinedOn = definedOn;
            this.Id = id;
            this.IsResolved = resolved;
        }

        public AspectTargetInfoCollection Targets => this.targets;

        public AspectInfo Aspect { get; private set; }

        public ICodeLocation DefinedOn { get; private set; }

        public string Id { get; private set; }

        /// <summary>
        /// AspectTargetInfo.Unload calls this when the instance's last target goes, and this in
        /// turn unloads the aspect when the aspect's last instance goes.
        /// </summary>
        public void Unload()
        {
            this.Aspect.Instances.Remove( this );
            if ( this.Aspect.Instances.Count == 0 )
            {
                this.Aspect.Unload();
            }
        }

        public override string ToString()
        {
            return "AspectInstance:" + this.Aspect.AspectDeclaration.ToString();
        }

        /// <summary>
        /// Binding happens at most once: a second call, or a call on an instance constructed as
        /// resolved, throws InvalidOperationException.
        /// </summary>
        public void ResolveTargetDeclaration( DeclarationInfo targetDeclaration )
        {
            if ( this.IsResolved )
            {
                throw new System.InvalidOperationException();
            }

            this.DefinedOn = targetDeclaration;
            this.IsResolved = true;
        }

        public bool IsResolved { get; private set; }
    }
}
