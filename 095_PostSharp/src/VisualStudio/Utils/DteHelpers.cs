/*
 * Extension helpers that bridge Visual Studio's shell hierarchies (IVsHierarchy) and EnvDTE
 * Project automation objects, with MSBuild evaluation used for the UWP check. Most hierarchy-based
 * helpers convert through ToDteProject and then apply the Project-based test, so a hierarchy that
 * cannot be converted counts as not shared. Shared projects are resolved to the real projects that
 * compile their files: GetActiveProject uses a hierarchy property, and GetImportingProjects needs
 * OptionalServices to have loaded its shared-project helper. IsProjectSupported chains the kind,
 * shared-project, target-framework and UWP checks into one gate, and the Visual Studio version is
 * read once, lazily, from msenv.dll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EnvDTE;

using Microsoft.Internal.VisualStudio.PlatformUI;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Sdk;
using PostSharp.Settings;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Services.TargetFramework;

namespace PostSharp.VisualStudio.Utils
{
    public static class DteHelpers
    {
        /// <summary>
        /// Shared empty results returned for null input, so callers get an empty array rather than
        /// null and no new array is allocated per call.
        /// </summary>
        private static readonly IVsHierarchy[] emptyHierarchyArray = new IVsHierarchy[0];
        private static readonly Project[] emptyProjectArray = new Project[0];
        private const int VSHPROPID_SharedItemContextHierarchy = -2143;

        private const int VSHPROPID_SharedAssetsProject = -2153;
        /// <summary>
        /// PublicationOnly lets several threads run GetFullVersion at the same time and keeps the
        /// first value to finish; an exception is not cached, so a later access tries again.
        /// </summary>
        private static readonly Lazy<Version> mVsVersion = new Lazy<Version>(GetFullVersion, LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Project kind GUIDs accepted by IsProjectSupported; the GUID that IsSharedProject also
        /// tests for is in this set, so shared projects pass the kind check and reach that method's
        /// early return.
        /// </summary>
        private static readonly HashSet<string> supportedProjects = new HashSet<string>()
        {
            "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}",
            "{9A19103F-16F7-4668-BE54-9A1E7A4F7556}",
            "{D954291E-2A0B-460D-934E-DC6B0785DB48}",
            "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}",
            "{778DAE3C-4631-46EA-AA77-85C1314464D9}"
        };

        public static bool IsSharedProject( this IVsHierarchy hierarchy)
        {
            // A hierarchy that does not convert to a DTE project gives null here, which the
            // Project overload reports as false.
            return IsSharedProject(ToDteProject(hierarchy));
        }

        public static bool IsCps(this Project project)
        {
            if (project == null)
            {
                return false;
            }

            // The target framework name is tested first, so a .NETCoreApp or .NETStandard project
            // counts as CPS whatever its kind GUID.
            string targetFrameworkString = project.GetTargetFrameworkString();
            if ( targetFrameworkString.StartsWith(".NETCoreApp", StringComparison.OrdinalIgnoreCase) || targetFrameworkString.StartsWith(".NETStandard", StringComparison.OrdinalIgnoreCase))
            {
                return true; 
            }

            // CPS projects project type GUIDs
            string projectKind = project.GetKindSafe();
            if (projectKind == null)
            {
                return false;
            }

            // Otherwise the project kind must appear in the CPS GUID set; a project whose kind
            // cannot be read is not CPS.
            return ProjectGuids.CpsProjectGuids.Contains(projectKind);
        }

        /// <summary>
        /// Checks if this is a "Shared Project / .shproj" or not.
        /// </summary>
        /// <param name="project"> The target project </param>
        /// <returns> True if this <paramref name="project"/> is a shared project else only false </returns>
        public static bool IsSharedProject(this Project project)
        {
            if (project == null)
            {
                return false;
            }

            // The .shproj extension is enough on its own; the kind GUID is checked only when the
            // full name is missing or has another extension.
            if (project.GetFullNameSafe()?.EndsWith(".shproj", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                return true;
            }

            string kind = project.GetKindSafe();
            
            return string.Equals(kind, "{D954291E-2A0B-460D-934E-DC6B0785DB48}", StringComparison.OrdinalIgnoreCase);

        }

        /// <summary>
        /// Finds a project item contained in a list of item.
        /// </summary>
        /// <param name="items">A collection of project items.</param>
        /// <param name="filePath">Target item name.</param>
        /// <returns>MatchingProjectItem or null if not found.</returns>
        public static ProjectItem FindProjectItem(this ProjectItems items, string filePath)
        {
            if (items == null)
            {
                return null;
            }
            // Depth-first search: each item is compared by its first file name, ignoring case, and
            // then its children are searched before moving to the next sibling, so the first match
            // in that order wins.
            foreach ( object item in items )
            {
                ProjectItem projectItem = item as ProjectItem;
                if (string.Equals(projectItem.get_FileNames(0), filePath, StringComparison.OrdinalIgnoreCase))
                {
                    return projectItem;
                }

                // Recursion ends at items whose ProjectItems is null, since the null check above
                // then returns null.
                projectItem = projectItem.ProjectItems.FindProjectItem(filePath);
                if (projectItem != null)
                {
                    return projectItem;
                }
            }

            return null;
        }

        /// <summary>
        /// A hierarchy that is not shared is returned as is; for a shared project the result is the
        /// project currently used as its context, or null when that property cannot be read.
        /// </summary>
        public static IVsHierarchy GetActiveProject(this IVsHierarchy sharedProject)
        {
            if (sharedProject == null)
            {
                return null;
            }

            if (!sharedProject.IsSharedProject())
            {
                return sharedProject;
            }

            if (HierarchyUtilities.TryGetHierarchyProperty<IVsHierarchy>(sharedProject, (uint)VSConstants.VSITEMID.Root, VSHPROPID_SharedItemContextHierarchy, out IVsHierarchy activeProject))
            {
                return activeProject;
            }

            return null;
        }

         public static Project[] ToDteProjects(this IVsHierarchy[] hierarchies)
        {
            if (hierarchies == null)
            {
                return emptyProjectArray;
            }

            // Hierarchies that do not convert to a DTE project are dropped, so the result can be
            // shorter than the input.
            return hierarchies.Select(
                    hierarchy =>
                    {
                        return hierarchy.ToDteProject();
                    }).Where(dteProject => dteProject != null).ToArray();
        }

        /// <summary>
        /// This function should be used instead of the GetReferencedHierarchies to obtain all the projects for Import
        /// List.
        /// In case we don’t have a shared project (hierarchy is not shared) we consider that hierarchy to be the only one
        /// in the list
        /// In case we have a shared project we must use sharedprojectutils to obtain the list of the projects that are
        /// importing this shared project.
        /// </summary>
        public static IVsHierarchy[] GetImportingProjects(this IVsHierarchy hierarchy)
        {
            if (hierarchy == null)
            {
                return emptyHierarchyArray;
            }

            if (!hierarchy.IsSharedProject())
            {
                return new[] { hierarchy };
            }

            // Shared projects can only be resolved through the helper that
            // OptionalServices.Initialize loads; if it was never loaded this is treated as an
            // assertion failure, not as an empty result.
            if (OptionalServices.SharedProjectUtilities == null)
            {
                throw new AssertionFailedException();
            }

            return OptionalServices.SharedProjectUtilities.GetImportingProjects(hierarchy);
        }

        /// <summary>
        /// Gets the safe name of the hierarchy.
        /// </summary>
        public static string GetCanonicalName(this IVsHierarchy hierarchy)
        {
            if (hierarchy == null)
            {
                return null;
            }

            // The returned HRESULT is not checked; the method returns whatever the out parameter
            // holds.
            hierarchy.GetCanonicalName((uint)VSConstants.VSITEMID.Root, out string result);
            return result;
        }

        public static Project ToDteProject(this IVsHierarchy hierarchy)
        {
            if (hierarchy == null)
            {
                return null;
            }
            try
            {
                object result;
                // The root item's extensibility object is the EnvDTE Project; any other object
                // type yields null through the 'as' cast.
                int resultCode = hierarchy.GetProperty((uint)VSConstants.VSITEMID.Root, (int)__VSHPROPID.VSHPROPID_ExtObject, out result);
                // Non-negative HRESULTs mean success under COM rules; a failure code is traced and
                // turned into null, like any exception below, so callers only need a null check.
                if (resultCode >= 0)
                {
                    return result as Project;
                }
                else
                {
                    TraceUtility.TraceInformation( "GetProperty for VSConstants.VSITEMID.Root failed. Result code: {0}", resultCode);
                    return null;
                }
            }
            catch (Exception exception)
            {
                TraceUtility.TraceInformation(exception.ToString());
                return null;
            }
        }

        /// <summary>
        /// The canonical name of the root item serves as the hierarchy's identifier, so two
        /// hierarchies with the same canonical name get the same id.
        /// </summary>
        public static string GetHierarchyId(this IVsHierarchy hierarchy)
        {
            return GetCanonicalName(hierarchy);
        }

        /// <summary>
        /// Gets the Full detailed version of Visual Studio.
        /// </summary>
        private static Version GetFullVersion()
        {
            Version version;

            // msenv.dll is looked for in the application base directory, which for the IDE process
            // is the Visual Studio install folder.
            string vsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "msenv.dll");

            string versionString;
            if ( File.Exists( vsPath ) )
            {
                versionString = System.Diagnostics.FileVersionInfo.GetVersionInfo(vsPath).ProductVersion;
                
                // ProductVersion may carry trailing text; the string is cut at the first character
                // that is neither a digit nor a dot, so "1.2.3 beta" becomes "1.2.3" before it is
                // parsed.
                for (int i = 0 ; i < versionString.Length ; i++ )
                {
                    if ( !char.IsDigit(versionString, i) && versionString[i] != '.' )
                    {
                        versionString = versionString.Substring(0, i);
                        break;
                    }
                }
                version = new Version(versionString);


            }
            else
            {
                // When msenv.dll is absent the version is reported as 0.0 instead of failing.
                version = new Version(0, 0);
            }

            return version;
        }

        public static Version VisualStudioVersion
        {
            get { return mVsVersion.Value; }
        }

        /// <summary>
        /// Without a project accessor the project is reported as not UWP; otherwise the MSBuild
        /// check runs inside the accessor's read callback.
        /// </summary>
        public static bool IsUwp(this Project project)
        {
            IProjectAccessor projectAccessor = project.GetProjectAccessor();
            if (projectAccessor == null)
            {
                TraceUtility.TraceInformation("Cannot get msbuil project for project {0}", project.GetNameSafe() ?? "null");
                return false;
            }

            // The callback receives the evaluated project as object and casts it to the MSBuild
            // evaluation Project to reach the private overload below.
            return projectAccessor.ExecuteRead(project, (msBuildProject) => ((Microsoft.Build.Evaluation.Project) msBuildProject).IsUwp());

        }

        /// <summary>
        /// Reads evaluated MSBuild properties: TargetPlatformIdentifier "UAP" means UWP; "Portable"
        /// means UWP only when TargetFrameworkProfile exists with an empty value; any other value,
        /// or no identifier, means not UWP.
        /// </summary>
        private static bool IsUwp(this Microsoft.Build.Evaluation.Project mSbuildProject)
        {
            Microsoft.Build.Evaluation.ProjectProperty targetPlatformIdentifier = mSbuildProject.GetProperty("TargetPlatformIdentifier");
            if (targetPlatformIdentifier != null)
            {
                // Comparisons are ordinal and therefore case-sensitive, so "uap" does not match.
                if (targetPlatformIdentifier.EvaluatedValue.Equals("UAP", StringComparison.Ordinal))
                {
                    TraceUtility.TraceInformation("TargetPlatformIdentifier is UAP");
                    return true;
                }

                if (targetPlatformIdentifier.EvaluatedValue.Equals("Portable", StringComparison.Ordinal))
                {
                    Microsoft.Build.Evaluation.ProjectProperty targetFrameworkProfile = mSbuildProject.GetProperty("TargetFrameworkProfile");
                    bool isPcl = ((targetFrameworkProfile != null) && targetFrameworkProfile.EvaluatedValue.Equals(string.Empty, StringComparison.Ordinal));
                    TraceUtility.TraceInformation("Is portable UAP: {0}", isPcl);
                    return isPcl;
                }
            }
            else
            {
                TraceUtility.TraceInformation("TargetPlatformIdentifier is null");
            }

            return false;
        }

        /// <summary>
        /// Checks run in order: non-null, kind in the supported set, then shared projects accepted
        /// at once, then framework resolution, compatibility with the core package, and not UWP;
        /// the first failure returns false and is traced.
        /// </summary>
        public static bool IsProjectSupported(this Project project)
        {
            if (project == null)
            {
                TraceUtility.TraceInformation("Project is null");
                return false;
            }

            // Kind is read directly here; GetKindSafe is used only to produce the trace text.
            if (!supportedProjects.Contains(project.Kind))
            {
                TraceUtility.TraceInformation("Unsuported project kind: {0}", project.GetKindSafe() ?? "null");
                return false;
            }

            // Shared projects skip the target framework and UWP checks.
            if (IsSharedProject(project))
            {
                return true;
            }

            try
            {
                // A framework that cannot be determined counts as unsupported.
                LibraryCompatibilitySet frameworkVersion = PostSharp.VisualStudio.Services.TargetFramework.TargetFrameworks.FrameworkVersionUtils.GetTargetFramework(project);
                if (frameworkVersion == null)
                {
                    TraceUtility.TraceWarning("FrameworkVersionUtils.GetTargetFramework returned null, project cannot be considered as supported.");
                    return false;
                }

                if (!PostSharp.VisualStudio.Services.TargetFramework.PackageCompatibilitySet.CorePackage.IsCompatible(frameworkVersion))
                {
                    TraceUtility.TraceInformation("Incomptaible TargetFramework: {0}", frameworkVersion);
                    return false;
                }

                if (project.IsUwp())
                {
                    TraceUtility.TraceInformation("Uwp projects are not supported.");
                    return false;
                }

                


            }
            catch(TransientCodeModelException)
            {
                // A transient code model state is reported as unsupported rather than thrown, so
                // callers may see false for a project that would pass on a later call.
                TraceUtility.TraceWarning("Project cannot be considered as supported because TransientCodeModelException was thrown.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Enumerates all projects in the solution including projects in solutions folders and shared projects.
        /// </summary>
        public static IEnumerable<IVsHierarchy> GetAllProjects( this IVsSolution solution )
        {
            // EPF_ALLPROJECTS with an empty type GUID asks for projects of every type, which is
            // how solution-folder and shared projects are included.
            Guid empty = Guid.Empty;
            IEnumHierarchies enumHierarchies;
            // As an iterator, this call and its failure check only run when enumeration starts,
            // not when GetAllProjects is called.
            ExceptionHandler.ThrowOnFailure(solution.GetProjectEnum((uint) __VSENUMPROJFLAGS.EPF_ALLPROJECTS, ref empty, out enumHierarchies), "IVsSolution.GetProjectEnum");
            
            foreach (IVsHierarchy hierarchy in enumHierarchies.EnumerableFrom())
            {

                yield return hierarchy;
            }
        }

       
        /// <summary>
        /// Returns the assembly name of the project.
        /// </summary>
        public static string GetAssemblyName( this Project project )
        {
            // Both caught exceptions are mapped to null, so a missing or unreadable AssemblyName
            // property gives the same result as no Properties at all.
            try
            {
                if ( project.Properties == null )
                {
                    return null;
                }

                Property assemblyNameProperty = project.Properties.Item( "AssemblyName" );
                if ( assemblyNameProperty == null )
                {
                    return null;
                }

                // A property whose value is not a string also gives null.
                return assemblyNameProperty.Value as string;
            }
            catch ( ArgumentException )
            {
                return null;
            }
            catch ( NullReferenceException )
            {
                // bug in VS when the user property is not set
                return null;
            }
        }
    }
}
