/*
 * Represents one advice applied to one declaration under an aspect target, with its ordinal,
 * semantic, description and lines-of-code count. As an aspect reference it is a transformation,
 * and its advice declaration comes from its advice. Unloading removes it from its advice and
 * unloads the advice once no join points are left. It then drops the join point from the
 * solution's references. The aspect is reached through the aspect target and its instance, so
 * these links must be set for most members to work.
 */
using PostSharp.VisualStudio.Model.Code;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public class JoinPointInfo : IAspectReference
    {
        DeclarationInfo IAspectReference.TargetDeclaration => this.TargetDeclaration;

        DeclarationInfo IAspectReference.AdviceDeclaration => this.Advice.AdviceDeclaration;

        public AspectInfo Aspect => this.AspectTarget.Aspect;

        bool IAspectReference.IsTransformation => true;

        public AspectTargetInfo AspectTarget { get; private set; }

        public DeclarationInfo TargetDeclaration { get; private set; }

        public AdviceInfo Advice { get; private set; }

        public int Ordinal { get; private set; }

        public string Semantic { get; private set; }

        /// <summary>
        /// Compares declarations with Equals: this is true whenever the advice's declaration is not
        /// the aspect's own class declaration.
        /// </summary>
        public bool IsFromAspectProvider => !this.Aspect.AspectDeclaration.Equals( this.Advice.AdviceDeclaration );

        public string Description { get; private set; }
        public int LinesOfCodeAvoided { get; private set; }

        public JoinPointInfo(AspectTargetInfo aspectTarget, [Required]DeclarationInfo advisedDeclaration, AdviceInfo advice,
                             int ordinal, string semantic, string description, int linesOfCodeAvoided)
        {
            this.AspectTarget = aspectTarget;
            this.TargetDeclaration = advisedDeclaration;
            this.Advice = advice;
            this.Ordinal = ordinal;
            this.Semantic = semantic;
            this.LinesOfCodeAvoided = linesOfCodeAvoided;
            // A null description becomes an empty string, so ToString and other callers never see
            // null here.
            this.Description = description ?? "";
        }

        internal void Unload()
        {
            // Join points are stored as their own keys, so this removes by the join point's
            // equality.
            this.Advice.JoinPoints.RemoveKey(this);
            if (this.Advice.JoinPoints.Count == 0)
            {
                this.Advice.Unload();
            }

            this.Aspect.Solution.RemoveAspectReference(this);
        }

        public override string ToString()
        {
            return string.Format(
                "JoinPoint Aspect={0}, Target={1}, Description={2}",
                this.Aspect.AspectDeclaration.ToString(),
                this.TargetDeclaration.ToString(), this.Description);
        }
    }
}
