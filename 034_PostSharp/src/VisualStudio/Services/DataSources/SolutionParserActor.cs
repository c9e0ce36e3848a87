using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services.DataSources
{
    /// <summary>
    /// Actor (single-thread logic) that forms the back-end part of <see cref="SolutionParser"/>.
    /// </summary>
    [Actor]
    public class SolutionParserActor : ActorDispatcher, IDispatcherObject
    {
        [Reference]
        private NameTable nameTable = new NameTable();

        /// <summary>
        /// Deletes the result of the last load operation (called by <see cref="SolutionParser.Unload"/>.
        /// All necessary data is directly provided in parameter because the actor does not have access to the DTE.
        /// </summary>
        /// <param name="project">Project being unloaded.</param>
        /// <returns></returns>
        public async Task Unload( PsProjectTargetInfo project )
        {
            TraceUtility.TraceInformation( "Unloading symbols for project {0}.", project.Name );
            this.UnloadCore(project);
        }

        /// <summary>
        /// Loads the symbols of a project (called by <see cref="SolutionParser.Load(Microsoft.VisualStudio.Shell.Interop.IVsHierarchy,string,System.Threading.CancellationToken)"/>).
        /// All necessary data is directly provided in parameter because the actor does not have access to the DTE.
        /// </summary>
        /// <param name="project">The project being loaded.</param>
        /// <param name="symbolFilePath">Path of the file to be loaded.</param>
        /// <param name="cancellationToken">Token used to support operation cancelation.</param>
        /// <returns></returns>
        public async Task Load( PsProjectTargetInfo project, string symbolFilePath, CancellationToken cancellationToken)
        {
            if ( cancellationToken.IsCancellationRequested )
                return;

            try
            {
                this.UnloadCore(project);
                TraceUtility.TraceInformation( "Loading symbols for project {0}.", project.Name);

                project.AspectInfo = XmlSymbolFileParser.Parse(project, symbolFilePath, this.nameTable, cancellationToken);
                TraceUtility.TraceInformation("Loading symbols for project {0}: success", project.Name);

            }
            catch (OperationCanceledException)
            {
                // We get exceptions here. It's weird, but the worker thread of this actor seems to be scheduled to
                // interrupt this thread randomly.

                TraceUtility.TraceInformation("Loading symbols for project {0}: operation canceled", project.Name);
            }
        }


        /// <summary>
        /// Clears the name table.
        /// </summary>
        public async Task ClearNameTable()
        {
            this.nameTable = new NameTable();
        }



        private void UnloadCore( PsProjectTargetInfo project )
        {
            project.AspectInfo?.Unload();
            project.AspectInfo = null;
        }

        public event EventHandler QueueEmpty;

        // ReSharper disable once ArrangeAccessorOwnerBody
        protected override void OnQueueEmpty() => this.QueueEmpty?.Invoke(this, EventArgs.Empty);

        public IDispatcher Dispatcher => this;
    }
}
