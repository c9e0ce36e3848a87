/*
 * Holds a project's name, full path and browse-object context together as one value, whose
 * getter-only properties are set once in the constructor and never change afterwards.
 */
using Microsoft.VisualStudio.ProjectSystem.Properties;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [Immutable]
    public sealed class MsBuildProjectInfo
    {
        public string ProjectName { get; }

        public string ProjectFullPath { get; }

        public IVsBrowseObjectContext ProjectCpsContext { get; }

        /// <summary>
        /// Stores the three arguments exactly as given, with no null or path checks.
        /// </summary>
        protected MsBuildProjectInfo(string projectName, string projectFullPath, IVsBrowseObjectContext projectCpsContext)
        {
            this.ProjectName = projectName;
            this.ProjectFullPath = projectFullPath;
            this.ProjectCpsContext = projectCpsContext;
        }
    }
}
