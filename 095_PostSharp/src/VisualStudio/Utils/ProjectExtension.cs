/*
 * Reads information from Visual Studio DTE projects without letting COM failures escape. Most
 * members wrap one property read in try/catch, trace a warning, and return null or default instead
 * of throwing. GetProjectOutputName builds a full output path from the project name, active
 * configuration, LocalPath, OutputPath and target file name. For CPS projects it gets the target
 * file name from an IProjectAccessor, which a lazily created singleton finds among MEF-imported
 * accessors. The reference lookups scan the VSProject reference list and turn the last match into
 * a Version.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text;
using EnvDTE;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.Settings;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.References;
using PostSharp.Extensibility;
using VSLangProj;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.ComponentModelHost;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Utils
{
    static class ProjectExtension
    {
        /// <summary>
        /// Returns null when the property is missing or cannot be read, because GetPropertyValue
        /// falls back to default(string).
        /// </summary>
        public static string GetTargetFrameworkString([Required] this Project project)
        {
            return GetPropertyValue<string>(project, "TargetFrameworkMoniker");
        }

        /// <summary>
        /// Returns default(T) in three cases: the project has no Properties, Item returns null, or
        /// the lookup or the cast throws. Only the thrown case is traced, because the cast sits
        /// inside the same try block.
        /// </summary>
        private static T GetPropertyValue<T>([Required] this Project project, string propertyName)
        {
            if (project.Properties == null)
                return default(T);

            try
            {
                var property = project.Properties.Item(propertyName);

                if (property != null)
                    return (T) property.Value;
            }
            catch (Exception e)
            {
                // project.Properties.Item(propertyName) may throw - in that case return default(T)
                TraceUtility.TraceWarning(e.ToString());
            }

            return default(T);
        }

        public static IProjectAccessor GetProjectAccessor(this Project project)
        {
            return ProjectAccessorService.Instance.GetAccessor(project);
        }

        [Immutable]
        sealed class ProjectAccessorService
        {
            /// <summary>
            /// Created on the first read of Instance and reused after that.
            /// </summary>
            private static ProjectAccessorService instance;

            private ProjectAccessorService()
            {
                var componentModel = (IComponentModel) ServiceProvider.GlobalProvider.GetService(typeof(SComponentModel));
                // Fills the ImportMany accessors field. GetAccessor relies on this having run.
                componentModel.DefaultCompositionService.SatisfyImportsOnce(this);
            }

            public static ProjectAccessorService Instance
            {
                get { return instance ?? (instance = new ProjectAccessorService()); }
            }

            [Reference, ImportMany]
            private IEnumerable<IProjectAccessor> accessors;

            /// <summary>
            /// Returns the first accessor, in the order the import supplies them, whose
            /// SupportsDteProject accepts the project. If none accepts it, an error is traced and
            /// null is returned.
            /// </summary>
            public IProjectAccessor GetAccessor(Project project)
            {
                foreach (var accessor in this.accessors)
                {
                    if (accessor.SupportsDteProject(project))
                    {
                        return accessor;
                    }
                }

                // GetFullNameSafe keeps the trace call itself from throwing, and "null" stands in
                // when the name cannot be read.
                TraceUtility.TraceError("Failed do get accessor for project '{0}'", project.GetFullNameSafe() ?? "null");

                return null;
            }
        }

        /// <summary>
        /// Like the other Safe getters below, it reads one DTE property, catches any exception,
        /// traces a warning and returns null. Callers cannot tell a failed read from a property
        /// that is really null.
        /// </summary>
        public static string GetFullNameSafe(this Project project)
        {
            try
            {
                return project.FullName;
            }
            catch (Exception)
            {
                TraceUtility.TraceWarning("Cannot get project FullName");
                return null;
            }
        }

        public static string GetNameSafe(this Project project)
        {
            try
            {
                return project.Name;
            }
            catch (Exception)
            {
                TraceUtility.TraceWarning("Cannot get project Name");
                return null;
            }
        }

        public static string GetUniqueNameSafe(this Project project)
        {
            try
            {
                return project.UniqueName;
            }
            catch (Exception)
            {
                TraceUtility.TraceWarning("Cannot get project UniqueName");
                return null;
            }
        }

        public static string GetKindSafe(this Project project)
        {
            try
            {
                return project.Kind;
            }
            catch (Exception)
            {
                TraceUtility.TraceWarning("Cannot get project Kind");
                return null;
            }
        }

        /// <summary>
        /// Evaluates the output file name of a project by consolidating information from several project properties.
        /// </summary>
        public static string GetProjectOutputName(this Project project)
        {
            string projectName;

            try
            {
                projectName = project.Name;
            }
            catch (Exception)
            {
                TraceUtility.TraceWarning("Cannot get project name.");
                return null;
            }

            Configuration activeConfiguration;

            try
            {
                // The active configuration is assigned inside the condition so that a missing
                // ConfigurationManager and a missing configuration share one early return.
                if (project.ConfigurationManager == null ||
                    (activeConfiguration = project.ConfigurationManager.ActiveConfiguration) == null)
                {
                    TraceUtility.TraceWarning("Project '{0}': cannot get the active configuration.", projectName);
                    return null;
                }
            }
            catch (Exception e)
            {
                TraceUtility.TraceWarning("Project '{0}': cannot get the active configuration: {1}", projectName, e.Message);
                return null;
            }

            string localPath;

            try
            {
                // If this read throws, localPath becomes empty and the relative branch combines
                // only OutputPath and the file name. GetFullPath then resolves that against the
                // process's current directory. Only a null value stops the method.
                localPath = (string) project.Properties.GetItem("LocalPath");
            }
            catch
            {
                localPath = "";
            }
            if (localPath == null)
            {
                TraceUtility.TraceWarning("Project '{0}': cannot get the project LocalPath.", projectName);
                return null;
            }

            var outputPath = activeConfiguration.Properties.GetItem("OutputPath") as string;
            if (outputPath == null)
            {
                TraceUtility.TraceWarning("Project '{0}': cannot get the project OutputName.", projectName);
                return null;
            }

            string targetFileName;
            // CPS projects take the evaluated TargetFileName through the project accessor, while
            // other projects read the OutputFileName property.
            if (DteHelpers.IsCps(project))
            {
                targetFileName = project.GetProjectAccessor().GetEvaluatedPropertyValue(project, "TargetFileName");
            }
            else
            {
                targetFileName = project.Properties.GetItem("OutputFileName") as string;
            }

            if (string.IsNullOrEmpty(targetFileName))
            {
                TraceUtility.TraceWarning("Project '{0}': cannot get the project OutputFileName.", projectName);
                return null;
            }

            string outputName;
            // A rooted OutputPath such as D:\out\ plus App.dll gives D:\out\App.dll with no
            // normalization. A relative one such as ..\bin\Debug\ with LocalPath C:\src\App\ gives
            // C:\src\App\..\bin\Debug\App.dll, which GetFullPath turns into
            // C:\src\bin\Debug\App.dll.
            if (Path.IsPathRooted(outputPath))
            {
                outputName = Path.Combine(outputPath, targetFileName);
            }
            else
            {
                string relativePath = Path.Combine(localPath, outputPath, targetFileName);
                try
                {
                    outputName = Path.GetFullPath(relativePath);
                }
                catch (Exception ex)
                {
                    TraceUtility.TraceWarning("Project '{0}': cannot get the full output path for '{1}': {2}", projectName,
                        relativePath, ex.Message);
                    return null;
                }
            }

            return outputName;
        }

        /// <summary>
        /// True exactly when GetMatchingLibraryReferenceVersion finds a matching reference.
        /// </summary>
        public static bool IsLibraryReferenced(this Project project, DependencySpec dependency)
        {
            return GetMatchingLibraryReferenceVersion(project, dependency) != null;
        }

        /// <summary>
        /// Returns null when the project object is not a VSProject, has no References, or has no
        /// reference that dependency.Matches accepts.
        /// </summary>
        public static Version GetMatchingLibraryReferenceVersion(this Project project, DependencySpec dependency)
        {
            VSProject vsProject = project.Object as VSProject;

            if (vsProject != null)
            {
                if (vsProject.References != null)
                {
                    // When several references match, the one listed last wins.
                    Reference lastReference =
                        vsProject.References
                            .Cast<Reference>()
                            .Where(dependency.Matches)
                            .LastOrDefault();

                    if (lastReference != null)
                    {
                        // The detail string is built only when information tracing is enabled, so
                        // the extra reference property reads are skipped otherwise.
                        if (TraceUtility.TraceInformationEnabled)
                        {
                            var sb = new StringBuilder();

                            sb.AppendFormat("{0}, {1}", lastReference.Identity, lastReference.Version);
                            sb.AppendFormat(", Description: {0}", lastReference.Description ?? "null");
                            sb.AppendFormat(", SourceProject.Path: {0}", lastReference.Path ?? "null");
                            if (lastReference.SourceProject != null)
                            {
                                sb.AppendFormat(", SourceProject.Name: {0}",
                                    lastReference.SourceProject.GetNameSafe() ?? "null");
                            }

                            TraceUtility.TraceInformation("Reference to dependency found: {0}", sb);
                        }

                        Version actualReferenceVersion = new Version(lastReference.MajorVersion,
                            lastReference.MinorVersion, lastReference.BuildNumber);
                        return actualReferenceVersion;
                    }
                    else
                    {
                        TraceUtility.TraceInformation("Cannot find any reference that matches specified dependency.");
                    }
                }
                else
                {
                    TraceUtility.TraceInformation("vsProject.References");
                }
            }
            else
            {
                TraceUtility.TraceInformation("vsProject is null");
            }

            return null;
        }

        /// <summary>
        /// Same lookup, using DependencySpec.PostSharpAnyVersion as the dependency.
        /// </summary>
        public static Version GetPostSharpLibraryReference(this Project project)
        {
            return GetMatchingLibraryReferenceVersion(project, DependencySpec.PostSharpAnyVersion);
        }
    }
}
