/*
 * Models one advice declaration together with the aspect classes that use it and the join points
 * it applies to. Both collections start empty and are filled by callers. Unload detaches the
 * advice from each of its aspect classes, and a join point calls it once the advice's last join
 * point is removed.
 */
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public class AdviceInfo
    {
        public AdviceInfo( DeclarationInfo advisingDeclaration )
        {
            this.AspectClasses = new AspectClassInfoCollection();
            this.JoinPoints = new JoinPointInfoCollection();
            this.AdviceDeclaration = advisingDeclaration;
        }

        public DeclarationInfo AdviceDeclaration
        {
            get;
            private set;
        }

        public AspectClassInfoCollection AspectClasses
        {
            get;
            private set;
        }

        public JoinPointInfoCollection JoinPoints
        {
            get;
            private set;
        }

        /// <summary>
        /// Removal in each class goes by advice declaration key, so whatever advice is stored there
        /// under an equal declaration is removed.
        /// </summary>
        internal void Unload()
        {
            foreach ( var aspectClass in this.AspectClasses )
            {
                aspectClass.Advices.Remove( this );
            }
        }

        public override string ToString()
        {
            return "Advice:" + this.AdviceDeclaration.ToString();
        }
    }
}
