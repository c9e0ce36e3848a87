/*
 * Checks whether a Visual Studio project references the PostSharp library without having the
 * matching NuGet package installed, and strips PostSharp from a project through a modal wizard.
 * RemovePostSharp asks GetTasks for a lazily yielded list of progress tasks, turns it into an
 * array, and hands that to a ProgressProcess shown in a VsWizardWindow. Because the list is built
 * in full first, any UserException raised by GetTasks stops the removal before a window appears.
 */
using EnvDTE;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Sdk;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.VisualStudio.Services.Packages.NuGet;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using IO = System.IO;
using PostSharp.VisualStudio.Services.Serialization;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Export]
    [Immutable]
    sealed class RemovePostSharpService
    {
        [Reference]
        private readonly INuGetService nugetService;

        [ImportingConstructor]
        protected RemovePostSharpService([NotNull] INuGetService nugetService)
        {
            this.nugetService = nugetService;
        }

        /// <summary>
        /// Determines if a project can be migrated. This method must be called on a background
        /// thread because it can cause modifications of the <paramref name="project"/>.
        /// </summary>
        public bool CanRemovePostSharp([NotNull] Project project)
        {
            if (project.IsLibraryReferenced(DependencySpec.NewPostSharpPackage))
            {
                // True only when the library is referenced but the NuGet package is not installed;
                // a project that has the package gets false.
                if (!this.nugetService.IsPackageInstalled(project, DependencySpec.NewPostSharpPackage))
                {
                    return true;
                }
            }

            return false;
        }

        public void RemovePostSharp([NotNull] Project project)
        {
            // ToArray forces the whole iterator to run here, so a UserException from GetTasks
            // aborts the removal before the process or window exists.
            IProgressTask[] tasks = this.GetTasks(project).ToArray();
            ProgressProcess process = new ProgressProcess(tasks, progressVisible: true, visible: true);

            VsWizardWindow window = new VsWizardWindow(process)
            {
                Title = "Remove PostSharp"
            };

            window.ShowModal();
        }

        private IEnumerable<IProgressTask> GetTasks(Project dteProject)
        {
            // The 'as' cast yields null for project types without a VSLangProj object model, and
            // those projects are rejected.
            VSLangProj.VSProject vsProject = dteProject.Object as VSLangProj.VSProject;

            if (vsProject == null)
            {
                throw new UserException(string.Format("Project {0} is not supported.", dteProject.GetFullNameSafe()));
            }

            // The import-removal task is always queued first, ahead of any reference removals.
            yield return new RemovePostSharpImportTask(dteProject);

            if (vsProject.References != null)
            {
                foreach (VSLangProj.Reference reference in vsProject.References)
                {
                    // Prefix matching ignores case, so "postsharp.patterns.common" matches, but
                    // the bare "PostSharp" check is case-sensitive, so "postsharp" is skipped.
                    if (reference.Name != null
                        && (reference.Name.StartsWith("PostSharp.Patterns.", StringComparison.OrdinalIgnoreCase) ||
                        reference.Name.Equals("PostSharp")))
                    {
                        yield return new RemoveReferenceTask(dteProject, reference.Name);
                    }
                }
            }

            var projectDocument = ProjectDocument.GetInstance(dteProject, false);
            // With no project document, no delete task is added.
            if (projectDocument != null)
            {
                string filename = IO.Path.GetFileName(projectDocument.FileName);
                if (!String.IsNullOrEmpty(filename))
                {
                    yield return new DeleteProjectDocumentTask(dteProject, filename);
                }
                else
                {
                    // This throw happens after earlier tasks were yielded, but ToArray in
                    // RemovePostSharp discards them all.
                    throw new UserException("Cannot determine project document file name.");
                }

            }
        }
    }
}
