/*
 * Maps assembly references to the names they should bind to. Policies come from AddPolicy, from
 * assemblyBinding XML configuration (LoadXml) or from "AssemblyMap" text files (LoadPolicyFile),
 * and are kept by old name. EvaluatePolicy tries these sources in order: its cache, the platform's
 * system policy, then matching policies, then a single known assembly with the same public key
 * token, and finally the name itself. The result is cached by reference name and never evaluated
 * again, so policies must be added before the names they affect are evaluated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using PostSharp.Reflection;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Configuration;
using PostSharp.Sdk.Utilities;
using PostSharp.Hosting;

namespace PostSharp.Sdk.CodeModel
{
    public sealed class AssemblyBindingPolicyManager
    {
        /// <summary>
        /// Keyed case-insensitively by each policy's OldName, and one name may hold several
        /// policies. Policies stored under "*" are also consulted for every assembly.
        /// </summary>
        private readonly MultiDictionary<string, IAssemblyBindingPolicy> policies =
            new MultiDictionary<string, IAssemblyBindingPolicy>( 16, StringComparer.OrdinalIgnoreCase );

        /// <summary>
        /// Caches EvaluatePolicy results by reference name, case-insensitively, so later calls for
        /// the same reference return the same object.
        /// </summary>
        private readonly Dictionary<string, IAssemblyName> mappedNames =
            new Dictionary<string, IAssemblyName>( 64, StringComparer.OrdinalIgnoreCase );
        /// <summary>
        /// Only affects the case where nothing maps a name: when true, the unchanged name is still
        /// wrapped as a UnifiedAssemblyName.
        /// </summary>
        private readonly bool isUnifying;
        private readonly Domain domain;

        internal AssemblyBindingPolicyManager( Domain domain, bool isUnifying )
        {
            this.domain = domain;
            this.isUnifying = isUnifying;
        }

        public Domain Domain
        {
            get { return this.domain; }
        }

        public void AddPolicy( IAssemblyBindingPolicy policy )
        {
            this.policies.Add( policy.OldName, policy );
        }


        /// <summary>
        /// Returns false when FromXml finds no configuration, or when any entry fails to convert.
        /// Entries that do convert are still added. Entries without an identity, or whose identity
        /// is named "PostSharp", are skipped.
        /// </summary>
        public bool LoadXml( string file, string xpath = "/configuration/runtime/node()[local-name(.)='assemblyBinding']" )
        {
            AssemblyBindingExternalConfiguration configuration = AssemblyBindingExternalConfiguration.FromXml(file, xpath);

            if ( configuration == null )
                return false;

            bool hasFailure = false;

            foreach ( DependentAssemblyConfiguration dependentAssembly in configuration.DependentAssemblies )
            {
                if ( (dependentAssembly.AssemblyIdentity != null)
                    && dependentAssembly.AssemblyIdentity.Name != "PostSharp" )
                {
                    IAssemblyBindingPolicy policy = dependentAssembly.ToAssemblyBindingPolicy();

                    if ( policy == null )
                    {
                        hasFailure = true;
                    }
                    else
                    {
                        this.AddPolicy( policy );
                    }
                }
            }

            return !hasFailure;
        }


        public void AddPolicy( string source, string destination )
        {
            this.AddPolicy( source, destination, false );
        }

        /// <summary>
        /// Both strings are parsed through AssemblyNameWrapper. The three-argument form is used by
        /// LoadPolicyFile with strict set to true, while the two-argument form passes false.
        /// </summary>
        public void AddPolicy( string source, string destination, bool strict )
        {
            this.AddPolicy( new AssemblyBindingPolicy( AssemblyNameWrapper.GetWrapper( source ),
                                                       AssemblyNameWrapper.GetWrapper( destination ), strict ) );
        }

        public IAssemblyName EvaluatePolicy( IAssemblyName assemblyName, bool evaluateSystemPolicies )
        {
            // Names that are already unified are returned as they are and are not added to the
            // cache.
            if ( assemblyName.IsUnified )
                return assemblyName;

            IAssemblyName mappedName;
            string referenceName = assemblyName.GetReferenceName();

            if ( this.mappedNames.TryGetValue( referenceName, out mappedName ) )
                return mappedName;

            // System policy is only asked for strongly named references that carry a version.
            if ( evaluateSystemPolicies && assemblyName.Version != null && assemblyName.IsStronglyNamed )
            {
                IAssemblyName systemName = Platform.Current.EvaluateBindingPolicy( assemblyName );


                // This is a reference comparison, so any new object counts as a redirect. If the
                // redirected name is already cached, the original reference name becomes an alias
                // of that result. Otherwise evaluation continues with the redirected name, and
                // only that name is cached at the end.
                if ( systemName != assemblyName )
                {
                    string systemReferenceName = systemName.GetReferenceName();
                    if ( this.mappedNames.TryGetValue( systemReferenceName, out mappedName ) )
                    {
                        this.mappedNames.Add( referenceName, mappedName );
                        return mappedName;
                    }

                    assemblyName = systemName;
                    referenceName = systemReferenceName;
                }
            }

          
            // Find a policy.
            IAssemblyName mappedAssemblyName = null;
            IAssemblyName mappedAssemblyAnyLocation = null;

            // Policies registered for the exact name are tried before "*". A satellite result ends
            // the search at once. Otherwise every matching policy must yield an equal name, and
            // the candidate carries over from the exact-name pass into the "*" pass. For example,
            // two policies mapping A to version 2 and to version 3 throw BindingException.
            foreach ( string sourceAssemblyName in new []{assemblyName.Name, "*"})
            {
                foreach ( IAssemblyBindingPolicy policy in this.policies[sourceAssemblyName] )
                {
                    if ( policy.Matches( assemblyName ) )
                    {

                        IAssemblyName mappedAssemblyNameWithoutVersion =
                            policy.Apply( assemblyName );

                        if ( this.Domain.AssemblyLocator.LegacyLocator.IsSatellite( mappedAssemblyNameWithoutVersion ) )
                        {
                            mappedAssemblyName = mappedAssemblyNameWithoutVersion;
                            break;
                        }

                        else if ( mappedAssemblyAnyLocation != null &&
                            !mappedAssemblyNameWithoutVersion.Equals(
                                mappedAssemblyAnyLocation, null,
                                BindingOptions.BindingEqualityOptions, false ) )
                        {
                            throw new BindingException(
                                string.Format(
                                    "Ambiguous assembly binding policies: Assembly '{0}' redirects both to '{1}' and '{2}'.",
                                    assemblyName, mappedAssemblyAnyLocation, mappedAssemblyNameWithoutVersion ) );
                        }

                        mappedAssemblyAnyLocation = mappedAssemblyNameWithoutVersion;
                    }
                }

                if ( mappedAssemblyName != null )
                    break;
            }
            

              

            // If no policy is found, try the last version.
            if ( mappedAssemblyName == null )
                mappedAssemblyName = mappedAssemblyAnyLocation;

            // With no matching policy, the locator's known assemblies of the same simple name are
            // filtered by public key token. A mapping is taken only when exactly one remains; zero
            // or several leave the name unmapped.
            if (mappedAssemblyName == null)
            {
                List<LocatedAssembly> knownAssemblies =
                    this.Domain.AssemblyLocator.LegacyLocator.GetKnownAssemblyFullNames( assemblyName.Name )
                        .Where( ( x ) => CompareExtensions.EqualsPublicKeyToken( assemblyName.GetPublicKeyToken(), x.GetAssemblyName().GetPublicKeyToken() ) )
                        .ToList();

                if ( knownAssemblies.Count == 1 )
                {
                    mappedAssemblyName = knownAssemblies[0].GetAssemblyName();

                    if ( evaluateSystemPolicies )
                        mappedAssemblyName = Platform.Current.EvaluateBindingPolicy( mappedAssemblyName );
                }
            }

            // If no assembly is found, the mapping is the base name.
            if ( mappedAssemblyName == null )
            {
                mappedAssemblyName = assemblyName;

                if ( isUnifying && !mappedAssemblyName.IsUnified )
                    mappedAssemblyName = new UnifiedAssemblyName( mappedAssemblyName );
            }
            else
            {
                // We must normalize the architecture.
                mappedAssemblyName = mappedAssemblyName.ReplaceProcessorArchitecture( assemblyName.ProcessorArchitecture );

                if ( !mappedAssemblyName.IsUnified )
                    mappedAssemblyName = new UnifiedAssemblyName( mappedAssemblyName );
            }

            this.mappedNames.Add( referenceName, mappedAssemblyName );

            return mappedAssemblyName;
        }

        /// <summary>
        /// Each line must be a "#" comment or have the form "AssemblyMap source -&gt; destination"
        /// with exactly two non-empty parts. Any other line, including a blank one, raises
        /// AssertionFailedException. Policies read here are strict.
        /// </summary>
        internal void LoadPolicyFile( string file )
        {
            try
            {
                foreach ( string line in File.ReadAllLines( file ) )
                {
                    if ( line.StartsWith( "#" ) ) continue;

                    if ( !line.StartsWith( "AssemblyMap " ) ) throw new AssertionFailedException( string.Format( "Invalid file '{0}'.", file ) );


                    string[] items =
                        line.Substring( "AssemblyMap ".Length ).Trim().Split( new[] { "->" },
                                                                              StringSplitOptions.RemoveEmptyEntries );
                    if ( items.Length != 2 ) throw new AssertionFailedException( string.Format( "Invalid file '{0}'.", file ) );

                    this.AddPolicy( items[0].Trim(), items[1].Trim(), true );
                }
            }
            catch ( Exception )
            {
                // If other processes hold the file, an IOException naming them replaces the
                // original error. Otherwise the original exception is rethrown.
                throwExceptionIfLocked( file );
                throw;
            }
        }

        /// <summary>
        /// Returns silently when no locking process is reported. Otherwise it builds a message
        /// listing entries such as "name (1234)" separated by commas, then throws.
        /// </summary>
        private static void throwExceptionIfLocked( string file )
        {
            IList<Process> lockingProcesses = FileSystemHelper.GetProcessesUsingFiles( new[] { file } );

            if ( lockingProcesses != null && lockingProcesses.Count > 0 )
            {
                bool isFirst = true;
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat( "The file \"{0}\" is locked by the following process(es): ", file );

                foreach ( Process process in lockingProcesses )
                {
                    if ( isFirst )
                    {
                        isFirst = false;
                    }
                    else
                    {
                        sb.Append( ", " );
                    }

                    sb.AppendFormat( "{0} ({1})", process.ProcessName.ToLowerInvariant(), process.Id );
                }

                sb.Append( "." );
                throw new IOException( sb.ToString() );
            }
        }

    }
}
