/*
 * Identifies a project by its file path and its active configuration and platform. All three are
 * folded into one lower-cased string, and that string alone drives equality, hashing and ToString,
 * so ids that differ only in letter case are equal. A null or unsupported project, or a null path,
 * gives a null id. IsNull reports that case, and a null id equals any other null id as well as a
 * null object.
 */
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Utils;
using System;
using System.IO;

namespace PostSharp.VisualStudio.Model.ProjectSystem
{
    public readonly struct PsProjectId : IEquatable<PsProjectId>
    {
        private readonly string id;

        public readonly string FilePath;

        public readonly string ConfigurationName;

        public readonly string PlatformName;

        /// <summary>
        /// For example, "C:\A.csproj", "Debug" and "AnyCPU" become "c:\a.csproj|debug|anycpu". A
        /// null configuration or platform becomes an empty segment, as in "c:\a.csproj||".
        /// </summary>
        private static string FormatId( string filePath, string configurationName, string platformName )
            => $"{filePath.ToLowerInvariant()}|{configurationName?.ToLowerInvariant()}|{platformName?.ToLowerInvariant()}";

        public PsProjectId( EnvDTE.Project project )
        {
            // A missing or unsupported project gives the null id instead of throwing.
            if ( project == null || !PsProjectInfo.IsSupportedProjectKind( project ) )
            {
                this.FilePath = null;
                this.ConfigurationName = null;
                this.PlatformName = null;
                this.id = null;
            }
            else
            {
                // The DTE file name is used as given, while the string constructor passes its path
                // through Path.GetFullPath.
                this.FilePath = project.FileName;
                this.ConfigurationName = project.ConfigurationManager?.ActiveConfiguration?.ConfigurationName;
                this.PlatformName = project.ConfigurationManager?.ActiveConfiguration?.PlatformName;
                this.id = FormatId( this.FilePath, this.ConfigurationName, this.PlatformName );
            }
        }

        public PsProjectId( IVsHierarchy hierarchy )
            : this( hierarchy.ToDteProject() )
        {
        }

        public PsProjectId( string filePath, string configurationName, string platformName )
        {
            if ( filePath == null )
            {
                this.FilePath = null;
                this.ConfigurationName = null;
                this.PlatformName = null;
                this.id = null;
                return;
            }

            // This expands a relative path against the current directory, so relative and absolute
            // forms of one file give the same id.
            this.FilePath = Path.GetFullPath( filePath );
            this.ConfigurationName = configurationName;
            this.PlatformName = platformName;
            this.id = FormatId( this.FilePath, this.ConfigurationName, this.PlatformName );
        }

        [SafeForDependencyAnalysis]
        public bool IsNull => this.id == null;

        public override string ToString() => this.id ?? "null";

        /// <summary>
        /// string.Equals compares ordinally; FormatId has already folded the case.
        /// </summary>
        public bool Equals( PsProjectId other ) => string.Equals( this.id, other.id );

        public override bool Equals( object obj )
        {
            if ( obj == null )
            {
                // A null object equals a null id, which matches IsNull.
                return this.IsNull;
            }

            if ( obj is PsProjectId that )
            {
                return this.Equals( that );
            }

            return false;
        }

        public override int GetHashCode()
        {
            if ( this.id == null )
            {
                // Every null id hashes to 0, which keeps hashing consistent with Equals treating
                // null ids as equal.
                return 0;
            }

            return this.id.GetHashCode();
        }

        public static bool operator ==( PsProjectId left, PsProjectId right ) => left.Equals( right );

        public static bool operator !=( PsProjectId left, PsProjectId right ) => !left.Equals( right );
    }
}
