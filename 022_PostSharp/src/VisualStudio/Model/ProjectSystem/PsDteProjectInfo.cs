/*
 * Captures an immutable snapshot of a Visual Studio automation project: its name, full path and
 * the active solution configuration and platform names. The constructor is private, so instances
 * come only from TryCreate. TryCreate skips unsupported project kinds and rejects a project when
 * any of the four strings fails the null-or-empty check.
 */
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Utilities;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Model.ProjectSystem
{
    [Immutable]
    public sealed class PsDteProjectInfo
    {
        public Project DteProject { get; }
        public string Name { get; }
        public string Path { get; }
        public string SolutionConfigurationName { get; }
        public string SolutionPlatformName { get; }

        private PsDteProjectInfo(Project dteProject, string name, string path, string solutionConfigurationName, string solutionPlatformName)
        {
            this.DteProject = dteProject;
            this.Name = name;
            this.Path = path;
            this.SolutionConfigurationName = solutionConfigurationName;
            this.SolutionPlatformName = solutionPlatformName;
        }

        /// <summary>
        /// Returns false with a null out value when the project kind is unsupported or when the
        /// check on the collected values fails; on success the out value carries all four strings.
        /// </summary>
        public static bool TryCreate(Project dteProject, out PsDteProjectInfo dteProjectInfo)
        {
            dteProjectInfo = null;

            if (!PsProjectInfo.IsSupportedProjectKind(dteProject))
            {
                // Unsupported kinds are traced and skipped; "null" stands in when the name can't
                // be read.
                TraceUtility.TraceInformation("Project '{0}' is not supported. Skipping it.", dteProject.GetNameSafe() ?? "null");
                return false;
            }

            var solutionConfigurationManager = dteProject.ConfigurationManager;
            // ConfigurationManager may be null, which makes configuration null, so both solution
            // names become null and the check below rejects the project.
            var configuration = solutionConfigurationManager?.GetActiveConfigurationSafe();
            var name = dteProject.GetNameSafe();
            var path = dteProject.GetFullNameSafe();
            var solutionConfigurationName = configuration?.ConfigurationName;
            var solutionPlatformName = configuration?.PlatformName;

            if (new[] {name, path, solutionConfigurationName, solutionPlatformName}.IsAnyNullOrEmpty())
            {
                return false;
            }

            dteProjectInfo = new PsDteProjectInfo(dteProject, name, path, solutionConfigurationName, solutionPlatformName);

            return true;
        }
    }
}
