/*
 * Keeps a per-project table of quick-action context (whether the project is UWP, and its target
 * framework) in step with the model service's project events. The constructor subscribes to
 * project-added, project-removed and whole-collection events. Each handler first updates the
 * dictionary, then raises this class's own ProjectCollectionChanged so that listeners can query
 * again. Consumers read entries through GetQuickActionContextProjectInfo, which returns null for
 * any project not in the table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using EnvDTE;
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.TargetFramework;
using PostSharp.VisualStudio.Services.TargetFramework.TargetFrameworks;
using PostSharp.VisualStudio.Utils;
using PostSharp.Patterns.Collections;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Reader-writer synchronization guards the dictionary; the lookup method is marked as a
    /// reader.
    /// </summary>
    [ReaderWriterSynchronized]
    [Export(typeof(IQuickActionContextProjectTable)), Export(typeof (IPackageExtensionService))]
    internal class QuickActionContextProjectTable : IQuickActionContextProjectTable
    {
        [Child] private readonly AdvisableDictionary<Project, QuickActionContextProjectInfo> quickActionContextProjectInfos = new AdvisableDictionary<Project, QuickActionContextProjectInfo>();

        [Reference] private readonly IModelService source;

        public event EventHandler ProjectCollectionChanged;


        [ImportingConstructor]
        protected QuickActionContextProjectTable(IModelService source)
        {
            this.source = source;

            this.source.ProjectAdded += this.OnProjectAdded;
            this.source.ProjectRemoved += this.OnProjectRemoved;
            this.source.ProjectCollectionChanged += this.OnProjectsCollectionChanged;
        }

        private void AddProject(Project project)
        {
            LibraryCompatibilitySet targetFramework = project.GetTargetFramework();

            // Projects whose target framework cannot be resolved are left out, so lookups for them
            // later return null.
            if (targetFramework == null)
                return;

            QuickActionContextProjectInfo projectInfo = new QuickActionContextProjectInfo(project.IsUwp(), targetFramework);

            quickActionContextProjectInfos.Add(project, projectInfo);
        }

        [SafeEvent]
        private void OnProjectAdded(object sender, ProjectEventArgs e)
        {
            this.AddProject(e.Project);
            // The event is raised only after the table changes, so handlers that query the table
            // see the new entry.
            this.ProjectCollectionChanged?.Invoke(this, EventArgs.Empty);
        }

        [SafeEvent]
        private void OnProjectRemoved(object sender, ProjectEventArgs e)
        {
            this.quickActionContextProjectInfos.Remove(e.Project);
            this.ProjectCollectionChanged?.Invoke(this, EventArgs.Empty);
        }

        [SafeEvent]
        private void OnProjectsCollectionChanged(object sender, ProjectCollectionEventArgs e)
        {
            // Clearing first rebuilds the table from e.Projects alone, which drops projects that
            // are no longer listed.
            this.quickActionContextProjectInfos.Clear();

            foreach (Project project in e.Projects)
            {
                this.AddProject(project);
            }

            this.ProjectCollectionChanged?.Invoke(this, EventArgs.Empty);
        }

        [Reader]
        public QuickActionContextProjectInfo GetQuickActionContextProjectInfo(Project project)
        {
            return this.quickActionContextProjectInfos.TryGetValue(project, out QuickActionContextProjectInfo quickActionProjectInfo)
                ? quickActionProjectInfo
                : null;
        }

        #region IPackageExtensionService

        /// <summary>
        /// The table is filled only through the model service events, so IDE initialization needs
        /// no work here.
        /// </summary>
        public void OnIdeInitialized()
        {
        }

        public void Dispose()
        {
        }

        #endregion
    }
}
