/*
 * Keeps a table from each open project to a QuickActionContextProjectInfo built from its UWP flag
 * and target-framework compatibility set, mirroring the projects reported by the model service.
 * The constructor subscribes to that service's add, remove and whole-collection events. Each
 * handler updates the dictionary and then raises ProjectCollectionChanged so listeners can query
 * again. Lookups return null for any project not in the table, including projects whose framework
 * could not be read.
 */
using System;
using System.ComponentModel.Composition;
using EnvDTE;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Services.CodeModel;
using PostSharp.VisualStudio.Services.TargetFramework.TargetFrameworks;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Export(typeof(IQuickActionContextProjectTable)), Export(typeof(IPackageExtensionService))]
    [ReaderWriterSynchronized]
    internal class QuickActionContextProjectTable : IPackageExtensionService, IQuickActionContextProjectTable
    {
        public event EventHandler ProjectCollectionChanged;

        [Child]
        private AdvisableDictionary<Project, QuickActionContextProjectInfo> quickActionContextProjectInfos = new AdvisableDictionary<Project, QuickActionContextProjectInfo>();

        [Reference]
        private readonly IModelService source;

        private void AddProject(Project project)
        {
            TargetFramework.LibraryCompatibilitySet compatibilityLibrary;
            try
            {
                compatibilityLibrary = FrameworkVersionUtils.GetTargetFramework(project);
            }
            catch (TransientCodeModelException e)
            {
                // there could be a transient failure while retrieving the target framework. In this case we
                // simply do not add this project to the table.
                TraceUtility.TraceError("Failed to add a project to Quick Action Project Table: {0}", e);
                return;
            }

            // A null compatibility set leaves the project out of the table, so later lookups for
            // it return null.
            if (compatibilityLibrary == null) return;

            QuickActionContextProjectInfo info = new QuickActionContextProjectInfo(project.IsUwp(), compatibilityLibrary);
            this.quickActionContextProjectInfos.Add(project, info);
        }

        [ImportingConstructor]
        public QuickActionContextProjectTable(IModelService source)
        {
            // The service is stored before subscribing; the table stays empty until the first
            // project event arrives.
            this.source = source;
            this.source.ProjectAdded += OnProjectAdded;
            this.source.ProjectRemoved += OnProjectRemoved;
            this.source.ProjectCollectionChanged += OnProjectsCollectionChanged;
        }

        [Lock]
        private void OnProjectAdded(object sender, ProjectEventArgs e)
        {
            this.AddProject(e.Project);

            // Raised even when AddProject skipped the project, so listeners are notified of every
            // add.
            this.ProjectCollectionChanged?.Invoke(this, EventArgs.Empty);
        }

        [Lock]
        private void OnProjectRemoved(object sender, ProjectEventArgs e)
        {
            this.quickActionContextProjectInfos.Remove(e.Project);
            this.ProjectCollectionChanged?.Invoke(this, EventArgs.Empty);
        }

        [Lock]
        private void OnProjectsCollectionChanged(object sender, ProjectCollectionEventArgs e)
        {
            // Clearing first makes the table match e.Projects exactly, minus any project that
            // AddProject skipped.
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
            // Missing projects yield null rather than an exception.
            if (this.quickActionContextProjectInfos.TryGetValue(project, out var info))
            {
                return info;
            }

            return null;
        }

        /// <summary>
        /// Nothing to do here; the table is filled entirely by the subscribed events.
        /// </summary>
        public void OnIdeInitialized()
        {
        }

        public void Dispose()
        {
        }
    }
}
