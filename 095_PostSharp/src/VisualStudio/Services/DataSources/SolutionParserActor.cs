/*
 * Keeps a case-insensitive map from project name to the ProjectInfo parsed from that project's XML
 * symbol file for one solution. Load unloads any earlier ProjectInfo stored under the name, then
 * has XmlSymbolFileParser build a new one and stores it. Unload only unloads the stored one. As an
 * actor, it queues its public work on itself and raises QueueEmpty when that queue drains.
 */
using System;
using System.Threading;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Aspects;
using TraceUtility = PostSharp.Settings.TraceUtility;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [Actor]
    class SolutionParserActor : ActorDispatcher
    {
        [Reference]
        private readonly SolutionInfo solutionInfo;

        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "App" and "app" name the same project; entries
        /// are replaced on reload but never removed.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableDictionary<string, ProjectInfo> projects = new AdvisableDictionary<string, ProjectInfo>(StringComparer.OrdinalIgnoreCase);

        public SolutionParserActor(SolutionInfo solutionInfo)
        {
            this.solutionInfo = solutionInfo;
        }

        public event EventHandler QueueEmpty;

        /// <summary>
        /// Hides the base Dispatcher and exposes the actor itself as its dispatcher.
        /// </summary>
        public new IDispatcher Dispatcher => this;

        protected override void OnQueueEmpty()
        {
            this.QueueEmpty?.Invoke(this, EventArgs.Empty);
        }



        /// <param name="projectName">Name of the observed project</param>
        /// <param name="assemblyName">Name of the assembly without extension.</param>
        /// <param name="symbolFilePath">Path to the XML symbol file (*.psym).</param>
        public async void Load(string projectName, string assemblyName, string symbolFilePath, CancellationToken cancellationToken)
        {
            // A request canceled before it starts leaves the stored project untouched.
            if (cancellationToken.IsCancellationRequested)
                return;

            try
            {
                // The old project is unloaded before parsing, so if parsing throws, it stays
                // unloaded under its name.
                this.UnloadCore(projectName);

                TraceUtility.TraceInformation("Loading symbols for project {0}.", projectName);

                this.LoadCore(projectName, assemblyName, symbolFilePath, cancellationToken);
                TraceUtility.TraceInformation("Loading symbols for project {0}: success", projectName);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during parsing is logged and swallowed here; other exceptions are
                // not caught.
                TraceUtility.TraceInformation("Loading symbols for project {0}: operation canceled", projectName);
            }
        }

        public async void Unload(string projectName)
        {
            TraceUtility.TraceInformation("Unloading symbols for project {0}.", projectName);

            this.UnloadCore(projectName);
        }

        private void LoadCore(string projectName, string assemblyName, string symbolFilePath, CancellationToken cancellationToken)
        {
            ProjectInfo projectInfo = XmlSymbolFileParser.Parse(this.solutionInfo, projectName, assemblyName, symbolFilePath, cancellationToken);
            this.projects[projectName] = projectInfo;
        }

        private bool UnloadCore(string projectName)
        {
            // Unloads the project but keeps its entry; returns false when the name was never
            // loaded.
            if (this.projects.TryGetValue(projectName, out var project))
            {
                project.Unload();
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
