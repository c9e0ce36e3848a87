/*
 * Turns the JSON text of a NuGet assets file into plain objects: a version number, restore targets
 * keyed by framework/RID pair, libraries keyed by name/version pair, and a set of package folder
 * paths. Deserialize is the only entry point. It walks the "targets", "libraries" and
 * "packageFolders" sections in turn and treats a missing section as empty. It fills the field-only
 * types declared below.
 */
using System ;
using System.Collections.Generic ;
using System.Linq ;
using Newtonsoft.Json.Linq ;
using NuGet.Versioning ;

namespace PostSharp.MSBuild.NetCore
{
    internal class AssetsFile
    {
        public int Version ;
        public Dictionary<FrameworkRidPair, AssetsFileRestoreTarget> Targets = new Dictionary<FrameworkRidPair, AssetsFileRestoreTarget>() ;

        public Dictionary<NameVersionPair, AssetsFileLibrary> Libraries =
                new Dictionary<NameVersionPair, AssetsFileLibrary>() ;

        public HashSet<string> PackageFolders = new HashSet<string>() ;

        public static AssetsFile Deserialize( string content )
        {
            var result = new AssetsFile() ;
            var json = Newtonsoft.Json.Linq.JToken.Parse( content ) ;
            // Unlike the sections read below, "version" has no empty fallback.
            result.Version = json[ "version" ].Value<int>() ;

            // The cast binds tighter than ??, so a missing section becomes an empty JObject. A
            // value that is present but is not an object fails the cast.
            foreach ( var target in ( Newtonsoft.Json.Linq.JObject ) json[ "targets" ] ?? new Newtonsoft.Json.Linq.JObject() )
            {
                var framework = FrameworkRidPair.Parse( target.Key ) ;

                // Indexer assignment means an entry whose key parses to a pair equal to an earlier
                // one replaces it instead of throwing.
                var targetObject = result.Targets[ framework ] = new AssetsFileRestoreTarget() ;

                foreach ( var dependency in ( Newtonsoft.Json.Linq.JObject ) target.Value?? new Newtonsoft.Json.Linq.JObject() )
                {
                    var nameVersion = NameVersionPair.Parse( dependency.Key ) ;
                    var dependencyObject = targetObject.Dependencies[ nameVersion ] = new AssetsFileTargetDependency() ;
                    dependencyObject.Type = dependency.Value[ "type" ]?.Value<string>() ;
                    dependencyObject.Framework = dependency.Value[ "framework" ]?.Value<string>() ;

                    foreach ( var d in ( Newtonsoft.Json.Linq.JObject ) dependency.Value?[ "dependencies" ] ??
                                       new Newtonsoft.Json.Linq.JObject() )
                    {
                        // Entries whose value is null or is not a parsable version range are
                        // skipped without error, so Dependencies can hold fewer names than the
                        // JSON lists.
                        if ( VersionRange.TryParse( d.Value?.Value<string>(), out var versionRange ) )
                            dependencyObject.Dependencies.Add( d.Key, versionRange ) ;
                    }

                    dependencyObject.Runtime = new Dictionary<string, Newtonsoft.Json.Linq.JObject>() ;
                    foreach ( var d in ( Newtonsoft.Json.Linq.JObject ) dependency.Value?[ "runtime" ] ??
                                       new Newtonsoft.Json.Linq.JObject() )
                        dependencyObject.Runtime[ d.Key ] = ( Newtonsoft.Json.Linq.JObject ) d.Value ;

                    dependencyObject.RuntimeTargets = new Dictionary<string, AssetsFileRuntimeTargetsLibrarySpec>() ;
                    // Only "assetType" and "rid" are kept from each entry; any other properties
                    // are dropped.
                    foreach ( var d in ( Newtonsoft.Json.Linq.JObject ) dependency.Value?[ "runtimeTargets" ] ??
                                       new Newtonsoft.Json.Linq.JObject() )
                        dependencyObject.RuntimeTargets[ d.Key ] =
                                new AssetsFileRuntimeTargetsLibrarySpec()
                                {
                                        AssetType = d.Value?[ "assetType" ]?.Value<string>(),
                                        Rid = d.Value?[ "rid" ]?.Value<string>(),
                                } ;
                }
            }

            foreach ( var library in ( Newtonsoft.Json.Linq.JObject ) json[ "libraries" ] ?? new Newtonsoft.Json.Linq.JObject() )
            {
                var nameVersion = NameVersionPair.Parse( library.Key ) ;
                result.Libraries[ nameVersion ] = new AssetsFileLibrary()
                {
                        Sha512 = library.Value?[ "sha512" ]?.Value<string>(),
                        Type = library.Value?[ "type" ]?.Value<string>(),
                        Path = library.Value?[ "path" ]?.Value<string>(),
                        HasTools = library.Value?[ "hasTools" ]?.Value<bool>() ?? false,
                        Files = library.Value?[ "files" ]?.Value<Newtonsoft.Json.Linq.JArray>()
                                ?.Select( t => t?.Value<string>() ).ToArray(),
                } ;
            }

            // Only the property names are kept; the values under each folder are ignored, and the
            // set drops repeats.
            foreach ( var folder in ( Newtonsoft.Json.Linq.JObject ) json[ "packageFolders" ] ?? new Newtonsoft.Json.Linq.JObject() )
                result.PackageFolders.Add( folder.Key ) ;

            return result ;
        }
    }

    internal class AssetsFileRestoreTarget
    {
        /// <summary>
        /// Holds one entry per package listed under a single framework/RID target.
        /// </summary>
        public Dictionary<NameVersionPair, AssetsFileTargetDependency>
                Dependencies = new Dictionary<NameVersionPair, AssetsFileTargetDependency>() ;
    }

    internal class AssetsFileTargetDependency
    {
        public string Type ;
        public string Framework ;
        /// <summary>
        /// Maps each dependency name to the version range it accepts, as parsed from the
        /// "dependencies" section.
        /// </summary>
        public Dictionary<string, VersionRange> Dependencies = new Dictionary<string, VersionRange>() ;
        public Dictionary<string, Newtonsoft.Json.Linq.JObject> Runtime = new Dictionary<string, Newtonsoft.Json.Linq.JObject>() ;

        /// <summary>
        /// Keyed by the property names under "runtimeTargets".
        /// </summary>
        public Dictionary<string, AssetsFileRuntimeTargetsLibrarySpec> RuntimeTargets =
                new Dictionary<string, AssetsFileRuntimeTargetsLibrarySpec>() ;
    }

    internal class AssetsFileRuntimeTargetsLibrarySpec
    {
        public string AssetType ;
        public string Rid ;
    }

    /// <summary>
    /// Fields mirror one entry of the "libraries" section; any may be null when the JSON lacks it,
    /// except HasTools.
    /// </summary>
    internal class AssetsFileLibrary
    {
        public string Sha512 ;
        public string Type ;
        public string Path ;
        public bool HasTools ;
        public string[] Files ;
    }
}
