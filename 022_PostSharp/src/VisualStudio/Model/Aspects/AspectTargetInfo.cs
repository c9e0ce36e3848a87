/*
 * Represents one aspect instance applied to one target declaration and holds the join points
 * produced there. It acts as an aspect reference whose advice is the aspect class itself.
 * Unloading detaches it from its instance, unloads every join point and removes it from the
 * solution's references. When the instance or the aspect becomes empty, the removal cascades up to
 * it as well.
 */
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public class AspectTargetInfo : IAspectReference
    {
        public JoinPointInfoCollection JoinPoints { get; } = new JoinPointInfoCollection();

        public AspectTargetInfo( AspectInstanceInfo aspectInstance, DeclarationInfo targetDeclaration, string tags )
        {
            this.AspectInstance = aspectInstance;
            this.TargetDeclaration = targetDeclaration;
            this.Tags = tags;
        }

        public AspectInfo Aspect => this.AspectInstance.Aspect;

        public AspectInstanceInfo AspectInstance { get; private set; }

        public AspectTargetInfo AspectTarget => this;

        DeclarationInfo IAspectReference.AdviceDeclaration => this.Aspect.AspectDeclaration;

        bool IAspectReference.IsTransformation => true;

        string IAspectReference.Semantic => null;

        /// <summary>
        /// This is the only settable count in these reference types; annotations and join points
        /// fix theirs in the constructor.
        /// </summary>
        public int LinesOfCodeAvoided { get; set; }

        public DeclarationInfo TargetDeclaration { get; private set; }

        public string Tags { get; }

        /// <summary>
        /// Removal from the instance comes first, so the instance can unload while the join points
        /// are still reachable here. The join point collection itself is not emptied: each join
        /// point only removes itself from its advice and from the solution.
        /// </summary>
        internal void Unload()
        {
            this.AspectInstance.Targets.Remove( this );
            if ( this.AspectInstance.Targets.Count == 0 )
            {
                this.AspectInstance.Unload();
            }

            foreach ( var jointPoint in this.JoinPoints )
            {
                jointPoint.Unload();
            }

            this.Aspect.Solution.RemoveAspectReference( this );
        }

        public override string ToString()
        {
            return "AspectTarget:" + this.Aspect.AspectDeclaration.ToString();
        }
    }
}
