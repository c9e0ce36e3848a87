/*
 * Extension methods that read Visual Studio DTE projects without letting automation errors escape:
 * reads are wrapped in try/catch, and failures are traced as warnings and turned into null or
 * default values. GetProjectOutputName combines the active configuration's output path with the
 * project directory and the output file name, using an IProjectAccessor for CPS projects.
 * Reference queries go through the VSLangProj project model and report the version of the matching
 * reference. Project accessors come from the nested ProjectAccessorService, which fills itself
 * from the Visual Studio MEF component model on first use and hands back the first accessor that
 * supports a given project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections;
using System.Text;
using EnvDTE;
using EnvDTE80;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.Settings;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;

namespace PostSharp.VisualStudio.Utils
{

    /// <summary>
    /// Provides useful extensions to the <see cref="Project"/> class.
    /// </summary>
    internal static class ProjectExtension
    {
        /// <summary>
        /// Returns the raw moniker string, or null when the property is missing or cannot be read.
        /// </summary>
        public static string GetTargetFrameworkString( [Required] this Project project )
        {
            var value = project.GetPropertyValue<string>( "TargetFrameworkMoniker" );
            return value;
        }


        /// <summary>
        /// Returns default(T) when the project has no Properties collection, when the lookup finds
        /// nothing, or when the lookup or the cast to T throws. Exceptions are traced as warnings
        /// rather than rethrown.
        /// </summary>
        private static T GetPropertyValue<T>( [Required] this Project project, string propertyName)
        {
            if (project.Properties == null)
            {
                return default(T);
            }

            try
            {
                var property = project.Properties.Item(propertyName);
                if (property != null)
                {
                    return (T)property.Value;
                }
            }
            catch (Exception ex)
            {
                TraceUtility.TraceWarning( ex.ToString() );
            }

            return default(T);
        }

        /// <summary>
        /// May return null when no registered accessor supports the project; see
        /// ProjectAccessorService.GetAccessor.
        /// </summary>
        public static IProjectAccessor GetProjectAccessor( this Project project )
        {
            return ProjectAccessorService.Instance.GetAccessor( project );
        }

        /// <summary>
        /// Gets the project's FullName without throwing exception.
        /// </summary>
        /// <param name="project">Project.</param>
        /// <returns>Project's full name, or <c>null</c>.</returns>
        public static string GetFullNameSafe( this Project project )
        {
            try
            {
                return project.FullName;
            }
            catch (Exception)
            {
                TraceUtility.TraceWarning( "Cannot get project FullName" );
                return null;
            }
        }

        /// <summary>
        /// Gets the project's Name without throwing exception.
        /// </summary>
        /// <param name="project">Project.</param>
        /// <returns>Project's name, or <c>null</c>.</returns>
        public static string GetNameSafe( this Project project )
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

        /// <summary>
        /// Gets the project's UniqueName without throwing exception.
        /// </summary>
        /// <param name="project">Project.</param>
        /// <returns>Project's UniqueName, or <c>null</c>.</returns>
        public static string GetUniqueNameSafe( this Project project )
        {
            try
            {
                return project.UniqueName;
            }
            catch (Exception)
            {
                TraceUtility.TraceWarning( "Cannot get project UniqueName" );
                return null;
            }
        }

        /// <summary>
        /// Gets the project's Kind without throwing exception.
        /// </summary>
        /// <param name="project">Project.</param>
        /// <returns>Project's Kind, or <c>null</c>.</returns>
        public static string GetKindSafe( this Project project )
        {
            try
            {
                return project.Kind;
            }
            catch (Exception)
            {
                TraceUtility.TraceWarning( "Cannot get project Kind" );
                return null;
            }
        }

        /// <summary>
        /// Gets the combined output path: directory + output file, for the specified project.
        /// </summary>
        /// <param name="project">Project.</param>
        /// <returns>Path to the output file, or <c>null</c>.</returns>
        public static string GetProjectOutputName( this Project project )
        {
            // The name is read first because every later warning includes it. If it cannot be
            // read, nothing else is tried.
            string projectName;
            try
            {
                projectName = project.Name;
            }
            catch (Exception)
            {
                TraceUtility.TraceWarning( "Cannot get project name." );
                return null;
            }

            Configuration configuration;
            try
            {
                // The assignment inside the condition captures the active configuration only when
                // a ConfigurationManager exists; a null at either step ends the method.
                if (project.ConfigurationManager == null || (configuration = project.ConfigurationManager.ActiveConfiguration) == null)
                {
                    TraceUtility.TraceWarning( "Project '{0}': cannot get the active configuration.", projectName );
                    return null;
                }
            }
            catch ( Exception e )
            {
                TraceUtility.TraceWarning( "Project '{0}': cannot get the active configuration: {1}", projectName, e.Message );
                return null;
            }

            string projectPath;

            try
            {
                projectPath = (string)project.Properties.GetItem( "LocalPath" );
            }
            catch
            {
                // A failed read leaves an empty directory, so only a null LocalPath stops the
                // method here.
                projectPath = "";

            }
            if (projectPath == null)
            {
                TraceUtility.TraceWarning( "Project '{0}': cannot get the project LocalPath.", projectName );
                return null;
            }
            // A configuration whose OutputPath is missing or is not a string gives null.
            string outputPath = configuration.Properties.GetItem( "OutputPath" ) as string;
            if (outputPath == null)
            {
                TraceUtility.TraceWarning( "Project '{0}': cannot get the project OutputName.", projectName );
                return null;
            }

            string outputFileName;

            // CPS projects take the file name from the evaluated TargetFileName property through
            // the project accessor; other projects expose it as the OutputFileName property.
            if (project.IsCps())
            {
                outputFileName = project.GetProjectAccessor().GetEvaluatedPropertyValue(project, "TargetFileName");
            }
            else
            {
                outputFileName = project.Properties.GetItem("OutputFileName") as string;
            }

            if (string.IsNullOrEmpty(outputFileName))
            {
                TraceUtility.TraceWarning("Project '{0}': cannot get the project OutputFileName.", projectName);
                return null;
            }

            string fullOutputPath;

            // A rooted output path is used as is, and a relative one is resolved against the
            // project directory. For example, LocalPath C:\src\App, OutputPath bin\Debug and
            // App.dll give C:\src\App\bin\Debug\App.dll.
            if ( Path.IsPathRooted( outputPath ) )
            {
                fullOutputPath = Path.Combine( outputPath, outputFileName );
            } 
            else
            {
                string path = Path.Combine( projectPath, outputPath, outputFileName );

                try
                {
                    // GetFullPath normalizes segments such as ..\ and can throw on malformed
                    // paths, which is traced and turned into null.
                    fullOutputPath = Path.GetFullPath(path);
                }
                catch (Exception e)
                {
                    TraceUtility.TraceWarning( "Project '{0}': cannot get the full output path for '{1}': {2}", projectName, path, e.Message );
                    return null;
                }
            }

            return fullOutputPath;
        }

        /// <summary>
        /// True exactly when GetMatchingLibraryReferenceVersion finds a reference, so it shares
        /// that method's tracing and its handling of projects that are not VSProject.
        /// </summary>
        public static bool IsLibraryReferenced( this Project project, DependencySpec dependency )
        {
            return GetMatchingLibraryReferenceVersion( project, dependency ) != null;
        }

        public static void RemoveReference(this Project project, string assemblyName)
        {
            // Only VSLangProj projects are handled: every reference whose Name equals
            // assemblyName, ignoring case, is removed. Any other project model raises
            // InvalidOperationException.
            if (project.Object is VSLangProj.VSProject vsProject)
            {
                if ( vsProject.References != null )
                {
                    foreach (var reference in vsProject.References.Cast<VSLangProj.Reference>().Where(r => r.Name.Equals(assemblyName, StringComparison.OrdinalIgnoreCase)))
                    {
                        reference.Remove();
                    }
                }
            }
            else
            {
                throw new InvalidOperationException("Cannot remove reference, project type is not supported.");
            }
        }

        public static Version GetMatchingLibraryReferenceVersion( this Project project, DependencySpec dependency )
        {
            var vsProject = project.Object as VSLangProj.VSProject;
            if (vsProject != null)
            {
                if ( vsProject.References != null )
                {
                    // SingleOrDefault throws InvalidOperationException if more than one reference
                    // satisfies the dependency, and gives null when none does.
                    VSLangProj.Reference reference = vsProject.References.Cast<VSLangProj.Reference>().SingleOrDefault( dependency.Matches );

                    if (reference != null)
                    {
                        // The detailed message is built only when information tracing is on.
                        if (TraceUtility.TraceInformationEnabled)
                        {
                            var traceMessage = new StringBuilder();
                            traceMessage.AppendFormat("{0}, {1}", reference.Identity, reference.Version);
                            traceMessage.AppendFormat(", Description: {0}", reference.Description ?? "null");
                            traceMessage.AppendFormat(", SourceProject.Path: {0}", reference.Path ?? "null");
                            if (reference.SourceProject != null)
                            {
                                traceMessage.AppendFormat(", SourceProject.Name: {0}", reference.SourceProject.GetNameSafe() ?? "null");
                            }

                            TraceUtility.TraceInformation("Reference to dependency found: {0}", traceMessage);
                        }

                        return new Version(reference.MajorVersion, reference.MinorVersion, reference.BuildNumber);
                    }
                    else
                    {
                        TraceUtility.TraceInformation( "Cannot find any reference that mathces specified dependency." );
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

            // Every path other than a matching reference ends here with null, after an information
            // trace.
            return null;
        }


        /// <summary>
        /// Same lookup as GetMatchingLibraryReferenceVersion, with the fixed spec
        /// DependencySpec.PostSharpAnyVersion.
        /// </summary>
        public static Version GetPostSharpLibraryReference( this Project project )
        {
            return project.GetMatchingLibraryReferenceVersion(DependencySpec.PostSharpAnyVersion);
        }


        /// <summary>
        /// Process-wide holder of the IProjectAccessor exports. It is created on the first read of
        /// Instance and keeps its accessors for the life of the process.
        /// </summary>
        [PostSharp.Patterns.Threading.Immutable]
        private sealed class ProjectAccessorService
        {
            private static ProjectAccessorService instance;

            public static ProjectAccessorService Instance
            {
                get
                {
                    return instance ?? ( instance = new ProjectAccessorService() );
                }
            }

            [PostSharp.Patterns.Model.Reference]
            [ImportMany]
            private IEnumerable<IProjectAccessor> accessors;

            /// <summary>
            /// Gets the Visual Studio component model through the global service provider and lets
            /// its composition service fill the accessors field once with every exported
            /// IProjectAccessor.
            /// </summary>
            private ProjectAccessorService()
            {
                var componentModel = (IComponentModel) ServiceProvider.GlobalProvider.GetService( typeof( SComponentModel ) );
                componentModel.DefaultCompositionService.SatisfyImportsOnce( this );
            }

            /// <summary>
            /// Accessors are tried in the order the composition yields them, and the first whose
            /// SupportsDteProject returns true wins. When none does, an error is traced and null is
            /// returned.
            /// </summary>
            public IProjectAccessor GetAccessor( Project project )
            {
                foreach ( var accessor in accessors )
                {
                    if ( accessor.SupportsDteProject( project ) )
                    {
                        return accessor;
                    }
                }

                TraceUtility.TraceError( "Failed do get accessor for project '{0}'", project.GetFullNameSafe() ?? "null" );
                return null;
            }
        }
    }
}
