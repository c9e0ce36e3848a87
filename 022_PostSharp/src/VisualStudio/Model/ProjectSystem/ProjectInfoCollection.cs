/*
 * Keys project info objects by their PsProjectId and adds lookups by Visual Studio hierarchy, DTE
 * project or PsDteProjectInfo. Each is converted to a PsProjectId, so all three reach the same
 * entry when file path, configuration and platform match.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Model.Collections;
using PostSharp.VisualStudio.Utils;
using System.Collections.Immutable;

namespace PostSharp.VisualStudio.Model.ProjectSystem
{
    public class ProjectInfoCollection : AwaitableConcurrentKeyedCollection<PsProjectId, PsProjectInfo>
    {
        protected override PsProjectId GetKeyForItem( PsProjectInfo item )
        {
            return item.Id;
        }

        public PsProjectInfo this[Microsoft.VisualStudio.Shell.Interop.IVsHierarchy hierarchy] => this[new PsProjectId( hierarchy )];

        public PsProjectInfo this[[Required] EnvDTE.Project project] => this[new PsProjectId( project )];

        public PsProjectInfo this[[Required] PsDteProjectInfo project] => this[new PsProjectId( project )];
    }

  
}
