/*
 * Decides whether PostSharp can be removed from a Visual Studio project, and removes it by running
 * a list of progress tasks in a modal wizard. GetTasks lazily yields the tasks in order: remove
 * the PostSharp import, remove each matching assembly reference, then delete the project document
 * if one exists. RemovePostSharp gathers that whole list before it shows the wizard.
 */
using PostSharp.VisualStudio;
using PostSharp.VisualStudio.Services.Integration;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using EnvDTE;
using PostSharp.VisualStudio.Services.Packages.NuGet;
using PostSharp.VisualStudio.Services.Serialization;
using PostSharp.VisualStudio.Utils;
using PostSharp.Settings.Wizard;
using VSLangProj;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Sdk;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.Patterns.Threading;



#pragma warning disable 1591

namespace PostSharp.VisualStudio.Services.Packages
{
    /// <summary>
    /// Implements removing PostSharp from a project.
    /// </summary>
    [Export]
    [Immutable]
    internal sealed class RemovePostSharpService
    {
        [Reference]
        private readonly INuGetService nugetService;

        [ImportingConstructor]
        public RemovePostSharpService([NotNull] INuGetService nugetService)
        {
            this.nugetService = nugetService;
        }

        /// <summary>
        /// Returns true only when the project references the PostSharp library and the NuGet
        /// service does not report the package as installed.
        /// </summary>
        public bool CanRemovePostSharp([NotNull] Project project)
        {
            return project.IsLibraryReferenced(DependencySpec.NewPostSharpPackage) &&
                   !this.nugetService.IsPackageInstalled(project, DependencySpec.NewPostSharpPackage);
        }

        public void RemovePostSharp([NotNull] Project project)
        {
            // ToArray runs the GetTasks iterator to the end here, so its UserExceptions are thrown
            // before the wizard opens, and then no task runs.
            ProgressProcess progressProcess = new ProgressProcess(GetTasks(project).ToArray(), true, true);
            VsWizardWindow wizard = new VsWizardWindow(progressProcess);
            wizard.Title = "Remove PostSharp";
            wizard.ShowModal();
        }

        private IEnumerable<IProgressTask> GetTasks(Project dteProject)
        {
            // The references are read through the VSLangProj project object, so other project
            // kinds are refused.
            VSProject vsProject = dteProject.Object as VSProject;
            if (vsProject == null)
            {
                throw new UserException(string.Format("Project {0} is not supported.",
                    dteProject.GetFullNameSafe()));
            }

            // The import removal is always the first task.
            yield return new RemovePostSharpImportTask(dteProject);

            if (vsProject.References != null)
            {
                foreach (Reference reference in vsProject.References)
                {
                    if (reference.Name != null)
                    {
                        // The prefix test ignores case, but the "PostSharp" test is exact:
                        // "postsharp.patterns.model" matches, while "postsharp" does not.
                        if (reference.Name.StartsWith("PostSharp.Patterns.",
                            StringComparison.OrdinalIgnoreCase) ||
                            reference.Name.Equals("PostSharp"))
                        {
                            yield return new RemoveReferenceTask(dteProject, reference.Name);
                        }
                    }
                }
            }

            // If there is no project document, the list simply ends without a delete task.
            ProjectDocument document = ProjectDocument.GetInstance(dteProject, false);
            if (document != null)
            {
                // Only the file name is passed to the task, without its directory.
                string fileName = Path.GetFileName(document.FileName);
                if (!string.IsNullOrEmpty(fileName))
                {
                    yield return new DeleteProjectDocumentTask(dteProject, fileName);
                }
                else
                {
                    // An empty file name fails the whole removal instead of skipping the delete.
                    throw new UserException("Cannot determine project document file name.");
                }
            }
        }
    }
}
