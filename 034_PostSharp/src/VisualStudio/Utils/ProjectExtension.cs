/*
 * Extension methods on DTE projects: getters that trace and return null when a property read
 * throws, a typed property reader, and a lookup of the version of a library reference that matches
 * a DependencySpec.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Services.Packages;
using EnvDTE;
using PostSharp.Settings;
using System;
using System.Linq;
using System.Text;
using VSLangProj;

namespace PostSharp.VisualStudio.Utils
{
    static class ProjectExtension
    {
        /// <summary>
        /// Null when the project has no Properties, the property is missing or the read fails.
        /// </summary>
        public static string GetTargetFrameworkString([Required] this Project project)
        {
            return project.GetPropertyValue<string>("TargetFrameworkMoniker");
        }

        /// <summary>
        /// default(T) when Properties is null, the item is null or anything throws; the cast sits
        /// inside the try, so a value of another type (a boxed short read as int, say) is traced
        /// and also gives default(T).
        /// </summary>
        public static T GetPropertyValue<T>([Required] this Project project, string propertyName)
        {
            if (project.Properties == null)
            {
                return default(T);
            }
            else
                try
                {
                    var item = project.Properties.Item(propertyName);
                    if ( item != null)
                        return (T) item.Value;
                }
                catch (Exception e)
                {
                    TraceUtility.TraceWarning(e.ToString());
                }
            return default(T);
        }

        /// <summary>
        /// Null for a null project; any exception while reading is traced as a warning and gives
        /// null. The Name, UniqueName and Kind getters below follow the same pattern.
        /// </summary>
        public static string GetFullNameSafe( this Project project )
        {
            if (project == null)
                return null;

            try
            {
                return project.FullName;
            }
            catch ( Exception _ )
            {
                TraceUtility.TraceWarning( "Cannot get project FullName" );
                return null;
            }
        }

        public static string GetNameSafe( this Project project )
        {
            if (project == null)
                return null;

            try
            {
                return project.Name;
            }
            catch ( Exception _ )
            {
                TraceUtility.TraceWarning( "Cannot get project Name" );
                return null;
            }
        }
        public static string GetUniqueNameSafe( this Project project )
        {
            if ( project == null )
                return null;

            try
            {
                return project.UniqueName;
            }
            catch ( Exception _ )
            {
                TraceUtility.TraceWarning( "Cannot get project UniqueName" );
                return null;
            }
        }

        /// <summary>
        /// IsSharedProject compares this value with a project kind GUID.
        /// </summary>
        public static string GetKindSafe( this Project project )
        {
            if ( project == null )
                return null;
            
            try
            {
                return project.Kind;
            }
            catch ( Exception exception )
            {
                TraceUtility.TraceWarning( "Cannot get project Kind" );
                return null;
            }
        }

        /// <summary>
        /// True only when GetMatchingLibraryReferenceVersion finds a reference, so projects that
        /// are not VSProject-based always count as not referencing.
        /// </summary>
        public static bool IsLibraryReferenced( this Project project, DependencySpec dependency )
        {
            return project.GetMatchingLibraryReferenceVersion( dependency ) != null;
        }

        public static Version GetMatchingLibraryReferenceVersion( this Project project, DependencySpec dependency )
        {
            if ( project.Object is VSProject vsProject )
            {
                if ( vsProject.References != null )
                {
                    Reference reference = vsProject.References.Cast<Reference>()
                        .Where( dependency.Matches )
                        .LastOrDefault();

                    if ( reference != null )
                    {
                        // The detail string, with its extra COM property reads, is built only when
                        // information tracing is on.
                        if ( TraceUtility.TraceInformationEnabled )
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.AppendFormat( "{0}, {1}", reference.Identity, reference.Version );
                            sb.AppendFormat( ", Description: {0}", reference.Description ?? "null" );
                            sb.AppendFormat( ", SourceProject.Path: {0}", reference.Path ?? "null" );

                            if ( reference.SourceProject != null )
                            {
                                sb.AppendFormat( ", SourceProject.Name: {0}", reference.SourceProject.GetNameSafe() ?? "null" );
                            }

                            TraceUtility.TraceInformation( "Reference to dependency found: {0}", sb );
                        }

                        return new Version( reference.MajorVersion, reference.MinorVersion, reference.BuildNumber );
                    }
                    else
                    {
                        TraceUtility.TraceInformation( "Cannot find any reference that matches specified dependency." );
                    }
                }
                else
                {
                    TraceUtility.TraceInformation( "vsProject.References" );
                }
            }
            else
            {
                TraceUtility.TraceInformation( "vsProject is null" );
            }

            return null;
        }

        /// <summary>
        /// Matches a reference of any version through DependencySpec.PostSharpAnyVersion.
        /// </summary>
        public static Version GetPostSharpLibraryReference( this Project project )
        {
            return project.GetMatchingLibraryReferenceVersion( DependencySpec.PostSharpAnyVersion );
        }
    }
}
