/*
 * Turns the package names a user declined for one project into MSBuild property edits, returning a
 * list with zero, one or two DefineProjectPropertyTask entries. Properties are compared with their
 * current values first, so no task is added when nothing would change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.View.Dialogs.PackageDependency
{
    class PackageDependencyIgnoreProcessor
    {
        public static List<IProgressTask> GetProjectModificationTask(Project project,
            HashSet<string> newlyIgnoredPackages)
        {
            List<IProgressTask> progressTasks = new List<IProgressTask>();

            Microsoft.Build.Evaluation.Project buildProject = project.GetMSBuildProject();
            // Without an MSBuild project no properties can be read or defined, so the declined
            // names are simply dropped.
            if (buildProject == null)
            {
                return progressTasks;
            }

            // Remove runs first and always takes "PostSharp" out of the set, so the core package
            // is expressed by SkipPostSharp and never lands in the ignored-packages list, even
            // when SkipPostSharp is already true.
            if (newlyIgnoredPackages.Remove("PostSharp") &&
                !string.Equals(buildProject.GetPropertyValue("SkipPostSharp"), "True", StringComparison.OrdinalIgnoreCase))
            {
                progressTasks.Add(new DefineProjectPropertyTask(project, "SkipPostSharp", "True"));
            }

            string rawProjectIgnoredPackages = buildProject.GetPropertyValue("PostSharpIgnoredPackages") ?? "";
            // Existing and new names are merged, sorted and joined with commas.
            string changedIgnoredPackages =
                string.Join(",", rawProjectIgnoredPackages.GetSeparatedList().Union(newlyIgnoredPackages).OrderBy(s => s).Distinct());
            // A task is added only when the rebuilt text differs from what the project already
            // stores.
            if (rawProjectIgnoredPackages != changedIgnoredPackages)
            {
                progressTasks.Add(new DefineProjectPropertyTask(project, "PostSharpIgnoredPackages",
                    changedIgnoredPackages));
            }
            return progressTasks;
        }

    }

}
