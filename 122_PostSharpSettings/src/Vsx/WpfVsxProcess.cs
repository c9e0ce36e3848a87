/*
 * Builds the wizard parts that configure Visual Studio extensions. It hands a private builder to
 * the inherited BuildAsync and returns the parts the builder collected. The builder keeps two
 * collections: pages shown to the user and progress tasks to run. Most Add methods append a page,
 * while AddWelcomeWebPageAsync and AddTaskPageAsync only queue tasks, and AddSummaryPageAsync
 * wraps the queued tasks into a summary page followed by a progress part.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.CommonTasks;
using PostSharp.Settings.VsInstall;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace PostSharp.Settings.Vsx
{
    [ThreadAffine]
    internal class WpfVsxProcess : VsxProcess, IWizardProcess
    {
        /// <summary>
        /// Returns an array of the builder's parts after BuildAsync completes, in the order the
        /// builder's Add methods appended them.
        /// </summary>
        public async Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            var builder = new VsxProcessBuilder( this, controller );
            await this.BuildAsync( builder );

            return builder.Parts.ToArray();
        }


        /// <summary>
        /// Parts and tasks are marked Child, so the builder owns them in the aggregation model,
        /// while controller and process are Reference fields it only points to.
        /// </summary>
        [Aggregatable,ThreadAffine]
        class VsxProcessBuilder : IVsxProcessBuilder
        {
            [Child]
            public AdvisableCollection<IWizardPart> Parts { get; private set; }

            [Child]
            private AdvisableCollection<IProgressTask> tasks;

            [Reference]
            private readonly IWizardController controller;
            [Reference]
            private readonly WpfVsxProcess vsxProcess;

            public VsxProcessBuilder( WpfVsxProcess vsxProcess, IWizardController controller )
            {
                this.vsxProcess = vsxProcess;
                this.controller = controller;
                this.Parts = new AdvisableCollection<IWizardPart>();
                this.tasks = new AdvisableCollection<IProgressTask>();
            }

            /// <summary>
            /// Adds nothing and discards every page and task gathered so far, so GetPartsAsync
            /// returns an empty array unless later calls add more.
            /// </summary>
            public Task AddNotRequiredPageAsync()
            {
                this.Parts.Clear();
                this.tasks.Clear();
                return Task.CompletedTask;
            }

            public Task AddWelcomeWebPageAsync()
            {                
                this.tasks.Add( new OpenWelcomeWebPageTask( true, this.vsxProcess.MostRecentVsixVersion ) );
                return Task.CompletedTask;
            }

            public async Task AddSummaryPageAsync()
            {
                // The same wrapped collection goes to both the summary page and the progress
                // process, so both work from one task list.
                var tasks = new ProgressTaskCollection( this.tasks );

                this.Parts.Add(
                   new SummaryPage(
                      this.controller,
                      tasks,
                      "Configure PostSharp Tools for Visual Studio.",
                      "Visual Studio Extensions",
                      false ) );

                // ToWizardPartAsync is awaited, which is why this method is async, unlike the
                // other Add methods that return a completed task.
                this.Parts.Add( await new ProgressProcess( tasks, false, false )
                {
                    Caption = "Please wait while your computer is being configured.",
                    Label = "Configuring Visual Studio"
                }.ToWizardPartAsync( this.controller ) );
            }

            public Task AddLockingProcessesPageAsync()
            {
                this.Parts.Add( new CloseAppsPage( this.controller, this.vsxProcess ) );
                return Task.CompletedTask;
            }

            public Task AddMissingPrerequisitePageAsync(string message)
            {
                this.Parts.Add( this.CreatePrerequisitePage( message, true ) );
                return Task.CompletedTask;
            }

            public Task AddNoVisualStudioInstallationPageAsync()
            {
                this.Parts.Add( new MessagePage( this.controller, "There is no supported Visual Studio installation on this machine.", SystemIcons.Error, true, false, true )
                {
                    Caption = "Cannot install PostSharp Tools for Visual Studio",
                    Label = "No Visual Studio"
                } );

                return Task.CompletedTask;
            }

            public Task AddTaskPageAsync(IProgressTask task)
            {
                this.tasks.Add( task );

                return Task.CompletedTask;
            }


            /// <summary>
            /// Uses the error icon and error flag when error is true and the warning icon
            /// otherwise; the only caller passes true.
            /// </summary>
            private IWizardPart CreatePrerequisitePage(string message, bool error)
            {
                return new MessagePage( this.controller, message, error? SystemIcons.Error : SystemIcons.Warning, error, false, true )
                {
                    Caption = "Cannot install PostSharp Tools for Visual Studio",
                    Label = "Prerequisites"
                };
            }
        }
    }
}
