/*
 * Builds the wizard page and the ordered task list that install Roslyn assemblies from NuGet
 * packages into a target folder. The page calls Enable when the user chooses to install; until
 * then GetTasks yields nothing, so skipping the page installs nothing. Once enabled, GetTasks
 * creates one factory per package, each naming the files to extract. It orders the tasks as:
 * prepare the folder, download every package, extract every listed file, then mark the
 * installation finished.
 */
using System.Collections.Generic;
using System.Linq;
using PostSharp.HQ.CommonTasks;
using PostSharp.HQ.Wizard;
using PostSharp.HQ.Wizard.Progress;

namespace PostSharp.HQ.Roslyn
{
    public class InstallRoslynProcess : IProgressProcess
    {
        private readonly string targetPath;
        /// <summary>
        /// Only Enable sets this, and nothing clears it again.
        /// </summary>
        private bool enabled;

        public InstallRoslynProcess( string targetPath )
        {
            this.targetPath = targetPath;
        }

        public IWizardPart[] GetParts( IWizardController controller )
        {
            return new IWizardPart[]
                       {
                           new RoslynActionPage( controller, this),
                       };
        }

        public IEnumerable<IProgressTask> GetTasks( bool acceptCache )
        {
            // Returns an empty sequence rather than null, so callers can enumerate the result
            // without a check.
            if (!this.enabled)
                return Enumerable.Empty<IProgressTask>();

            // The factories are built anew on each call, so each call gets fresh temporary files
            // for its downloads.
            var factories = new[]
                               {
                                   new NugetInstallTaskFactory("Microsoft.CodeAnalysis.CSharp", "0.7.4052301-beta")
                                       .Extract("/lib/net45/Microsoft.CodeAnalysis.CSharp.dll")
                                       .Extract("/lib/net45/Microsoft.CodeAnalysis.CSharp.xml"),
                                   new NugetInstallTaskFactory("Microsoft.CodeAnalysis.VisualBasic", "0.7.4052301-beta")
                                     .Extract("/lib/net45/Microsoft.CodeAnalysis.VisualBasic.dll")
                                       .Extract("/lib/net45/Microsoft.CodeAnalysis.VisualBasic.xml"),
                                   new NugetInstallTaskFactory("Microsoft.CodeAnalysis.Common", "0.7.4052301-beta")
                                       .Extract("/lib/net45/Microsoft.CodeAnalysis.dll")
                                       .Extract("/lib/net45/Microsoft.CodeAnalysis.xml"),
                                   new NugetInstallTaskFactory("Microsoft.Bcl.Immutable", "1.1.20-beta")
                                       .Extract("/lib/portable-net45%2Bwin8/System.Collections.Immutable.dll")
                                       .Extract("/lib/portable-net45%2Bwin8/System.Collections.Immutable.xml"),
                                   new NugetInstallTaskFactory("Microsoft.Bcl.Metadata", "1.0.11-alpha")
                                       .Extract("/lib/portable-net45%2Bwin8/System.Reflection.Metadata.dll")
                                       .Extract("/lib/portable-net45%2Bwin8/System.Reflection.Metadata.xml")
                               };

            var tasks = new List<IProgressTask> {new PrepareRoslynInstallationTask(targetPath)};
            // All downloads come before any extraction because each extract task reads the
            // temporary file that its factory's download task writes.
            tasks.AddRange( factories.Select( f => f.CreateDownloadTask() ));
            tasks.AddRange(factories.SelectMany(f => f.CreateExtractTasks(this.targetPath)));
            tasks.Add( new FinishRoslynInstallationTask() );

            return tasks;
        }

        internal void Enable()
        {
            this.enabled = true;
        }
    }
}
