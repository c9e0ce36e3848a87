/*
 * Base class for language adapter factories. Subclasses supply the default adapter, a map from
 * project-file extension to description, and the source-file extensions. The base uses these to
 * decide whether a project or an editor caption is supported, and to describe a project's kind.
 * Project checks rely on the project's unique name. It must be non-null and free of invalid path
 * characters, and its extension must be a key in the subclass map.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Utils;

#endregion

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    public abstract class BaseLanguageAdapterFactory : ILanguageAdapterFactory
    {
        /// <summary>
        /// Keys are compared ignoring case, so the GUID strings match in either letter case. Only
        /// FormatProjectKind reads this map, as a fallback when the extension is not supported.
        /// </summary>
        private static readonly ImmutableDictionary<string, string> unsupportedProjectKinds = new Dictionary<string, string>( StringComparer.InvariantCultureIgnoreCase )
        {
            { "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}", "VC++" },
            { "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", "Solution Folder" }
        }.ToImmutableDictionary();

        public abstract ILanguageAdapter DefaultLanguageAdapter { get; }

        protected abstract ImmutableDictionary<string, string> SupportedProjectFileExtensions { get; }

        protected abstract ImmutableArray<string> SupportedSourceCodeFileExtensions { get; }

        public abstract ILanguageAdapter GetLanguageAdapter( Guid languageGuid );

        public abstract ILanguageAdapter GetLanguageAdapter( DeclarationInfo declaration );

        private bool IsValidPath( string fileName )
        {
            // Path.GetExtension can throw on invalid path characters, so callers test with this
            // first and skip such names.
            return fileName.IndexOfAny( Path.GetInvalidPathChars() ) == -1;
        }

        /// <summary>
        /// The description is chosen in this order: the supported-extension description, then a
        /// known unsupported kind, then the raw kind string, then "unknown". For example, a name
        /// ending in an unlisted extension with a null kind yields "unknown". A null unique name
        /// skips both lookups.
        /// </summary>
        public string FormatProjectKind( Project project )
        {
            string fileName = project.GetUniqueNameSafe();
            string guid = project.GetKindSafe();

            if ( fileName != null )
            {
                string description;

                if ( this.IsValidPath( fileName ) && this.SupportedProjectFileExtensions.TryGetValue( Path.GetExtension( fileName ), out description ) )
                {
                    return description;
                }

                if ( guid != null && unsupportedProjectKinds.TryGetValue( guid, out description ) )
                {
                    return description;
                }
            }

            return guid ?? "unknown";
        }

        public bool IsProjectSupported( Project project )
        {
            // Only COMException is caught, and it is reported as unsupported; any other exception
            // propagates to the caller.
            try
            {
                string fileName = project.GetUniqueNameSafe();

                if ( fileName == null )
                {
                    TraceUtility.TraceWarning( "IsProjectSupported: UniqueName is null" );
                    return false;
                }

                if ( !this.IsValidPath( fileName ) )
                {
                    return false;
                }

                // Whether this lookup ignores case depends on the comparer of the dictionary the
                // subclass supplies.
                return this.SupportedProjectFileExtensions.ContainsKey( Path.GetExtension( fileName ) );
            }
            catch ( System.Runtime.InteropServices.COMException ex )
            {
                TraceUtility.TraceWarning( "IsProjectSupported: Cannot retrieve UniqueName of a project - not supported." );

                return false;
            }
        }

        public bool IsSourceCodeFileCaptionSupported( string caption )
        {
            // Trailing asterisks are stripped first, so "Program.CS*" becomes "Program.CS". That
            // matches an entry ".cs" because the suffix test below ignores case.
            caption = caption.TrimEnd( '*' );
            return this.SupportedSourceCodeFileExtensions.Any( x => caption.EndsWith( x, StringComparison.InvariantCultureIgnoreCase ) );
        }
    }
}
