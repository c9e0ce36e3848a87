/*
 * Gives MEF-exported access to the MSBuild project behind a Visual Studio DTE project for projects
 * that DteHelpers does not report as CPS. Each read or write call resolves the project by its full
 * path in MSBuild's global project collection and then passes it to the caller's delegate as an
 * untyped object. When the project cannot be found, the delegate is skipped and the default value
 * is returned.
 */
using Microsoft.Build.Evaluation;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Utils;
using System;
using System.ComponentModel.Composition;
using System.Linq;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [Export(typeof(IProjectAccessor))]
    [Immutable]
    internal class LegacyProjectAccessor : IProjectAccessor
    {
        public bool SupportsDteProject(EnvDTE.Project project)
        {
            return !DteHelpers.IsCps(project);
        }

        /// <summary>
        /// Returns the first already-loaded project at that path, or null if the path is
        /// unavailable or nothing is loaded for it.
        /// </summary>
        private static Project GetMsBuildProject(EnvDTE.Project project)
        {
            var msBuildProjectPath = project.GetFullNameSafe();
            if (msBuildProjectPath != null)
            {
                return ProjectCollection.GlobalProjectCollection.GetLoadedProjects(msBuildProjectPath)
                    .FirstOrDefault();
            }

            TraceUtility.TraceWarning(
                "Failed to retrieve MSBuild project for DTE Project '{0}'",
                project.GetFullNameSafe() ?? "null");
            return null;
        }

        private static T AccessMsBuildProject<T>(
            EnvDTE.Project project,
            Func<Project, T> function)
        {
            var legacyMsBuildProject = GetMsBuildProject(project);

            if (legacyMsBuildProject == null)
            {
                // Null for reference types, so callers cannot tell a missing project from a
                // delegate that returned default.
                return default(T);
            }

            return function(legacyMsBuildProject);
        }

        public T ExecuteRead<T>(EnvDTE.Project project, Func<object, T> readFunction)
        {
            return AccessMsBuildProject(project, _ => readFunction(_));
        }

        public void ExecuteWrite(EnvDTE.Project project, Action<object> writeAction)
        {
            AccessMsBuildProject(project, msBuildProject =>
            {
                writeAction(msBuildProject);
                // The returned value is ignored; it is there only because AccessMsBuildProject
                // needs a value-returning function.
                return writeAction;
            });
        }

        public T ExecuteWrite<T>(EnvDTE.Project project, Func<object, T> writeFunction)
        {
            return AccessMsBuildProject(project, _ => writeFunction(_));
        }

        public string GetEvaluatedPropertyValue(EnvDTE.Project project, string propertyName)
        {
            // The `as` cast gives null for a missing or non-string value.
            return project.Properties.GetItem(propertyName) as string;
        }
    }
}
