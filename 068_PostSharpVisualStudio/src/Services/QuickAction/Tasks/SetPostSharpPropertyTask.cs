/*
 * Task that writes one PostSharp property into a project document, holding name, value, overwrite
 * and deferred flags as readonly state.
 */
using System.IO;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Serialization;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    internal class SetPostSharpPropertyTask : PostSharpProjectTask
    {
        private readonly string propertyName;
        private readonly string propertyValue;
        private readonly bool overwrite;
        private readonly bool deferred;

        protected override bool ExecuteCore( ProjectDocument projectDocument )
        {
            // All four fields go straight to SetProperty; true is returned regardless, so only an
            // exception reports failure.
            projectDocument.SetProperty( this.propertyName, this.propertyValue, this.overwrite, this.deferred );
            return true;
        }

        /// <summary>
        /// With no Project, the solution's file name is shown instead; for example, dir\App.sln
        /// yields App.sln.
        /// </summary>
        public override string Caption { get { return string.Format( "Set property '{0}' to '{1}' in configuration file '{2}'.", this.propertyName, this.propertyValue, Path.GetFileName(((this.Project == null) ? this.Solution.FileName : this.Project.Name)) ); } }
    }
}
