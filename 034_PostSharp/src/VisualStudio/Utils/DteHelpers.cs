/*
 * Extension helpers that connect Visual Studio's COM hierarchy objects, the DTE automation model
 * and MSBuild projects. Hierarchy lookups go through the private GetProperty, which reads a
 * property of the root item and turns failure codes, exceptions and wrong types into null, so most
 * callers get null or an empty result instead of an error. Shared-project detection gates
 * GetImportingProjectIds, so the slower shared-assets query runs only for shared projects. The
 * running IDE version is worked out once, on first use, and then cached.
 */
using EnvDTE;
using Microsoft.Internal.VisualStudio.PlatformUI;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace PostSharp.VisualStudio.Utils
{
    public static class DteHelpers
    {
        /// <summary>
        /// Property id passed to TryGetHierarchyProperty for the root item to obtain the
        /// IVsSharedAssetsProject interface in GetImportingProjectIds.
        /// </summary>
        private const int sharedAssetsProjectPropertyId = -2153;
        private static readonly IVsHierarchy[] emptyHierarchies = new IVsHierarchy[0];
        private static readonly Project[] emptyProjectArray = new Project[0];
        /// <summary>
        /// PublicationOnly means concurrent first reads may each run GetFullVersion, but only one
        /// result is stored and every later read returns it; an exception is not cached, so the
        /// next read tries again.
        /// </summary>
        static readonly Lazy<string> mVsVersion = new Lazy<string>( GetFullVersion, LazyThreadSafetyMode.PublicationOnly );

        public static bool IsSharedProject( this IVsHierarchy hierarchy )
        {
            // A hierarchy whose ExtObject is not a DTE Project gives null here, which the Project
            // overload treats as not shared.
            return IsSharedProject( hierarchy.ToDteProject() );
        }

        public static bool IsCps( this Project project )
        {
            return false;
        }

        public static bool IsSharedProject( this Project project )
        {
            // The file extension is checked first, then the project kind is compared against a
            // fixed GUID; a null project, or a null name with a non-matching kind, gives false.
            if ( project == null )
            {
                return false;
            }

            // .shproj is the canonical extension for shared project file:
            // - https://docs.microsoft.com/en-us/visualstudio/msbuild/how-to-create-a-build-project-file-in-the-designer
            // - https://docs.microsoft.com/en-us/visualstudio/ide/shared-projects-in-visual-studio-2010
            if ( project.GetFullNameSafe()?.EndsWith( ".shproj", StringComparison.OrdinalIgnoreCase ) == true )
            {
                return true;
            }
            
            // if for any reason the above doesn't work, we also look to the IDE's project kind
            return string.Equals( project.GetKindSafe(), "{D954291E-2A0B-460D-934E-DC6B0785DB48}", StringComparison.OrdinalIgnoreCase );
        }

        /// <summary>
        /// Search <see cref="EnvDTE.ProjectItem" /> collection in a recursive way.
        /// </summary>
        /// <param name="items">The item that should be search. Returns <c>null</c> if <paramref name="items"/> is <c>null</c>.</param>
        /// <param name="filePath">The File path to look for</param>
        /// <returns>the found <see cref="EnvDTE.ProjectItem" /> or <c>null</c>.</returns>
        public static ProjectItem FindProjectItem( this ProjectItems items, string filePath )
        {
            if ( items == null )
            {
                return null;
            }
            else
            {
                foreach ( ProjectItem item in items )
                {
                    if ( item != null )
                    {
                        // Depth-first, pre-order search: an item is tested before its children,
                        // and the first match in enumeration order wins. The path is compared as a
                        // case-insensitive string with no normalisation, so a relative path or
                        // different separators will not match.
                        if ( string.Equals( item.FileNames[0], filePath, StringComparison.OrdinalIgnoreCase ) )
                        {
                            return item;
                        }
                        else
                        {
                            // Recursion stops at items without children, because a null
                            // ProjectItems collection returns null at the top of the method.
                            ProjectItem child = FindProjectItem( item.ProjectItems, filePath );

                            if ( child != null )
                            {
                                return child;
                            }
                        }
                    }
                }

                return null;
            }
        }

        public static bool IsSaved( this ProjectItem item )
        {
            try
            {
                return item.Saved;
            }
            catch ( ArgumentException e )
            {
                // When reading Saved throws ArgumentException, the item is logged and reported as
                // saved, so callers treat it as having no pending changes.
                Trace.TraceWarning( "{0}.{1} of {2} thrown {3}.", item.GetType(), nameof(item.Saved), item.Name, e );
                return true;
            }
        }

        public static Project[] ToDteProjects( this IVsHierarchy[] hierarchies )
        {
            // A null array returns the shared static empty array rather than a new one.
            if ( hierarchies == null )
                return emptyProjectArray;

            // Hierarchies with no DTE Project are dropped, so indices need not line up with the
            // input; three hierarchies of which one has no project give two elements.
            return hierarchies.Select( hierarchy => hierarchy.ToDteProject() ).Where( dteProject => dteProject != null ).ToArray();
        }

        public static ImmutableArray<PsProjectId> GetImportingProjectIds( this IVsHierarchy hierarchy )
        {
            if ( hierarchy == null )
                return ImmutableArray<PsProjectId>.Empty;

            // `GetProperty(…, VSHPROPID_AssociatedSharedProjectID, …)` can be slow and we know that only shared projects can have associated importing projects.
            if ( !hierarchy.IsSharedProject() )
                return ImmutableArray<PsProjectId>.Empty;

            IVsSharedAssetsProject assetsProject;
            // The property lookup must succeed and also yield a non-null interface; otherwise the
            // method falls through to an empty result.
            if ( HierarchyUtilities.TryGetHierarchyProperty( hierarchy, VSConstants.VSITEMID_ROOT, sharedAssetsProjectPropertyId, out assetsProject ) && assetsProject != null )
            {
                var guids = assetsProject.EnumImportingProjects(); 

                var builder = ImmutableArray.CreateBuilder<PsProjectId>();
                // Each importing project's GUID becomes one PsProjectId, kept in the order
                // EnumImportingProjects returns them.
                for ( int i = 0; i < guids.Count; i++ )
                    builder.Add( new PsProjectId( guids[i] ) );

                return builder.ToImmutable();
            }

            return ImmutableArray<PsProjectId>.Empty;
        }

        public static string GetProjectName( this IVsHierarchy hierarchy ) => hierarchy.GetProperty<string>( __VSHPROPID.VSHPROPID_Name );

        /// <summary>
        /// A null hierarchy, a failed lookup or an ExtObject that is not a Project all give null.
        /// </summary>
        public static Project ToDteProject( this Microsoft.VisualStudio.Shell.Interop.IVsHierarchy hierarchy ) => hierarchy.GetProperty<Project>( __VSHPROPID.VSHPROPID_ExtObject );

        private static T GetProperty<T>( this IVsHierarchy hierarchy, __VSHPROPID propertyId ) where T : class
        {
            if ( hierarchy == null )
                return null;

            try
            {
                object result;
                int hr;
                // Any non-negative HRESULT, S_FALSE included, counts as success; the as cast then
                // gives null when the stored object is not a T, so a success code can still
                // produce null.
                if ( (hr = hierarchy.GetProperty( VSConstants.VSITEMID_ROOT, (int) propertyId, out result )) >= VSConstants.S_OK )
                {
                    return result as T;
                }
                else
                {
                    TraceUtility.TraceInformation( "GetProperty({0}) for {1} failed. Result code: 0x{2:x}", propertyId, hierarchy.GetCanonicalName(), hr );

                    return null;
                }
            }
            catch ( Exception e )
            {
                // Exceptions from the COM call are logged and swallowed, so callers see null
                // instead.
                TraceUtility.TraceInformation( e.ToString() );

                return null;
            }
        }

        public static string GetCanonicalName( this IVsHierarchy hierarchy )
        {
            if ( hierarchy == null )
                return null;
            else
            {
                string name;
                hierarchy.GetCanonicalName( VSConstants.VSITEMID_ROOT, out name );
                return name;
            }
        }

        /// <summary>
        /// The id is whatever the hierarchy reports as its root canonical name, or null for a null
        /// hierarchy.
        /// </summary>
        public static string GetHierarchyId( this IVsHierarchy hierarchy ) => hierarchy.GetCanonicalName();

        public static string VisualStudioVersion => mVsVersion.Value;

        private static string GetFullVersion()
        {
            // The version taken from the running process wins; the msenv.dll file version next to
            // the AppDomain base directory is only a fallback.
            string vsVersion =
                Settings.Vsx.RunningVisualStudioVersionDetection.GetSemanticVersionFromActiveProcess();

            if ( vsVersion != null )
            {
                return vsVersion;
            }

            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var fileToCheck = Path.Combine( baseDirectory, @"msenv.dll" );
            Version fullVsVersion;
            if ( File.Exists( fileToCheck ) )
            {
                string vsLongVersion = FileVersionInfo.GetVersionInfo( fileToCheck ).ProductVersion;

                // Where the version has a prerelease tag or metadata, cut it off before attempting to parse into a version.
                for ( int i = 0; i < vsLongVersion.Length; i++ )
                {
                    // Cuts at the first character that is neither a digit nor a dot: "1.2.3-beta"
                    // becomes "1.2.3". An empty or still unparsable remainder makes the Version
                    // constructor throw.
                    if ( !Char.IsDigit( vsLongVersion, i ) && vsLongVersion[i] != '.' )
                    {
                        vsLongVersion = vsLongVersion.Substring( 0, i );
                        break;
                    }
                }

                fullVsVersion = new Version( vsLongVersion );
            }
            else
            {
                // Without msenv.dll the reported version is "0.0".
                fullVsVersion = new Version( 0, 0 );
            }

            // Version.ToString prints only the components that were parsed, so "1.2.3" stays
            // "1.2.3" and gains no fourth part.
            return fullVsVersion.ToString();
        }

        public static bool IsUwp( this Microsoft.Build.Evaluation.Project msBuildProject )
        {
            // A missing TargetPlatformIdentifier gives null, which is logged and ends in false.
            Microsoft.Build.Evaluation.ProjectProperty filter = msBuildProject.GetProperty( "TargetPlatformIdentifier" );

            if ( filter != null )
            {
                // Ordinal comparisons: "uap" in another case does not count.
                if ( filter.EvaluatedValue.Equals( "UAP", StringComparison.Ordinal ) )
                {
                    TraceUtility.TraceInformation( "TargetPlatformIdentifier is UAP" );

                    return true;
                }
                else if ( filter.EvaluatedValue.Equals( "Portable", StringComparison.Ordinal ) )
                {
                    // if we're dealing with a Portable project we need to double check to make sure
                    // that we're dealing with a UAP library because we could have a UAP runtime component

                    Microsoft.Build.Evaluation.ProjectProperty targetFrameworkProfile =
                        msBuildProject.GetProperty( "TargetFrameworkProfile" );

                    // Pre Fall'16 SDK 
                    // - Dependencies: Profile=UAP10.0
                    // - Reference Assemblies: Profile=''
                    // 
                    // Fall'16 SDK or later
                    // - Dependencies: Profile=''
                    // - Reference Assemblies: Profile=''

                    bool isUwp = targetFrameworkProfile != null && targetFrameworkProfile.EvaluatedValue.Equals( string.Empty, StringComparison.Ordinal );
                    // Portable counts as UWP only when TargetFrameworkProfile exists and evaluates
                    // to empty; a missing property or any non-empty profile gives false.
                    TraceUtility.TraceInformation( "Is portable UAP: {0}", isUwp );

                    return isUwp;
                }
            }
            else
            {
                TraceUtility.TraceInformation( "TargetPlatformIdentifier is null" );
            }

            // Any other platform identifier, for example "Windows", ends here as false.
            return false;
        }
        public static IEnumerable<IVsHierarchy> GetAllProjects( this IVsSolution solution )
        {
            // Guid.Empty is passed because the enumeration asks for all projects, not for one
            // project type.
            var projectGuid = Guid.Empty;
                                    
            // Being an iterator, nothing runs until the caller starts enumerating; a failing
            // HRESULT then throws at that point, not when GetAllProjects is called.
            PostSharp.Settings.ErrorHandling.ExceptionHandler.ThrowOnFailure( solution.GetProjectEnum( (uint)__VSENUMPROJFLAGS.EPF_ALLPROJECTS, ref projectGuid, out IEnumHierarchies enumerator ), "IVsSolution.GetProjectEnum" );

            foreach ( IVsHierarchy h in ComUtilities.EnumerableFrom( enumerator ) )
            {
                yield return h;
            }
        }

        public static string GetAssemblyName( this Project project )
        {
            try
            {
                // A null Properties collection or a null item yields null through the ?. chain,
                // and a value that is not a string also yields null.
                return project.Properties?.Item( "AssemblyName" )?.Value as string;
            }
            catch ( ArgumentException )
            {
                // A project without an AssemblyName property, where Item throws ArgumentException,
                // gives null, as does a NullReferenceException from the automation object.
                return null;
            }
            catch ( NullReferenceException )
            {
                return null;
            }
        }
    }
}
