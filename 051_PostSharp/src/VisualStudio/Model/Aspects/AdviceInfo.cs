/*
 * Links one advising declaration to its aspect classes and join points. Unload removes this advice
 * from the Advices collection of each aspect class listed here, undoing that side of the link. The
 * JoinPoints collection is left as it is.
 */
using System.Collections.Generic;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
    class AdviceInfo
    {
        public DeclarationInfo AdviceDeclaration { get; private set; }
        public AspectClassInfoCollection AspectClasses { get; private set; }
        public JoinPointInfoCollection JoinPoints { get; private set; }
        
        public AdviceInfo(DeclarationInfo advisingDeclaration)
        {
            this.AspectClasses = new AspectClassInfoCollection();
            this.JoinPoints = new JoinPointInfoCollection();
            this.AdviceDeclaration = advisingDeclaration;
        }

        internal void Unload()
        {
            foreach (AspectClassInfo aspect in this.AspectClasses)
            {
                aspect.Advices.Remove( this );
            }
        }

        public override string ToString()
        {
            return "Advice:" + this.AdviceDeclaration.ToString();
        }
    }
}
