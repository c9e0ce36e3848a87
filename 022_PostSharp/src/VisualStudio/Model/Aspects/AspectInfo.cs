/*
 * Represents one aspect class within a solution, holding its instances and its advices, each keyed
 * by declaration, and able to remove itself from the solution's aspect list.
 */
using System.ComponentModel;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public class AspectInfo
    {
        public PsSolutionInfo Solution { get; }

        public DeclarationInfo AspectDeclaration { get; }

        public AspectInfo( PsSolutionInfo solution, DeclarationInfo declaration )
        {
            this.Solution = solution;
            this.AspectDeclaration = declaration;
        }

        [Browsable( false )]
        public AspectInstanceInfoCollection Instances { get; } = new AspectInstanceInfoCollection();

        public AdviceInfoCollection Advices { get; } = new AdviceInfoCollection();

        public override string ToString()
        {
            return "AspectClass:" + this.AspectDeclaration.ToString();
        }

        /// <summary>
        /// Called from AspectInstanceInfo.Unload once the aspect's last instance has been removed.
        /// </summary>
        internal void Unload()
        {
            this.Solution.Aspects.Remove( this );
        }
    }
}
