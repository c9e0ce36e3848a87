/*
 * Maps assembly-qualified type names from a source binding context to a target one by asking type
 * binding policies in priority order, and caches every result. MapType handles the null name and
 * cache hits, then calls the overridable MapTypeCore. MapTypeCore strips any nested-type suffix
 * and asks each policy for candidates. It accepts a unique candidate, or the unique one whose
 * assembly has the source assembly's simple name. Otherwise ambiguity throws BindingException
 * unless DontThrowException is set, and finding no candidates yields the null name.
 */
using System.Collections.Generic;
using PostSharp.Sdk.Extensibility.Configuration;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;
using System;
using System.Diagnostics;
using System.Linq;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.CodeModel.Binding;

public abstract class TypeMapper
{
    /// <summary>
    /// Keyed by the source name only. Options are not part of the key, so the first result computed
    /// for a type is returned whatever options later calls pass.
    /// </summary>
    private readonly Dictionary<AssemblyQualifiedTypeName, AssemblyQualifiedTypeName> cache =
        new Dictionary<AssemblyQualifiedTypeName, AssemblyQualifiedTypeName>();

    private readonly List<ITypeBindingPolicy> policies = new List<ITypeBindingPolicy>();

    internal TypeMapper( BindingContextImpl bindingContextImpl, BindingContext sourceContext, BindingContext targetContext,
                         TypeMapperConfiguration configuration )
    {
        this.BindingContextImpl = bindingContextImpl;
        this.SourceContext = sourceContext;
        this.TargetContext = targetContext;

        // The policies are copied once and sorted ascending by integer priority. OrderBy is
        // stable, so equal priorities keep their configuration order, and later edits to the
        // configuration list are not seen.
        this.policies.AddRange( configuration.Policies.OrderBy( p => (int)p.Priority ) );
    }

    internal BindingContextImpl BindingContextImpl { get; }

    public BindingContext SourceContext { get; }

    public BindingContext TargetContext { get; }

    public AssemblyQualifiedTypeName MapType( AssemblyQualifiedTypeName type, BindingOptions bindingOptions = BindingOptions.Default )
    {
        using ( var activity = CoreBenchmark.AssemblyBinder?.Measure( "TypeMapper.MapType",
                                                                        this.SourceContext.ToString(),
                                                                        this.TargetContext.ToString() ) )
        {
            if ( type.IsNull )
            {
                return AssemblyQualifiedTypeName.Null;
            }

            // A cache hit skips tracing and policy evaluation entirely.
            if ( this.cache.TryGetValue( type, out var existing ) )
            {
                return existing;
            }

            using ( EarlyTrace.AssemblyBinder?.Activity( "Mapping type {0}.", type ) )
            {
                var mapType = this.MapTypeCore( type, bindingOptions );
                // Null results are cached too, so a type that failed to map is not retried.
                this.cache[type] = mapType;

                // The load log is cleared only after a successful mapping, so a failed mapping
                // leaves the accumulated log in place.
                if ( !mapType.IsNull )
                {
                    AssemblyLoadHelper.ClearLog();
                }

                EarlyTrace.AssemblyBinder?.WriteLine( "Returning {0}.", mapType );

                return mapType;
            }
        }
    }

    protected virtual AssemblyQualifiedTypeName MapTypeCore( AssemblyQualifiedTypeName sourceType, BindingOptions bindingOptions = BindingOptions.Default )
    {
        // Remove nested type if possible.
        var sepPos = sourceType.TypeName.IndexOf( '+' );
        AssemblyQualifiedTypeName enclosingTypeName;
        // Only the first '+' splits. For 'Outer+Inner+Deepest' the policies are asked about
        // 'Outer' in the same assembly, while the returned name keeps the full nested TypeName
        // with the chosen assembly.
        if ( sepPos >= 0 )
        {
            enclosingTypeName = new AssemblyQualifiedTypeName( sourceType.TypeName.Substring( 0, sepPos ),
                                                                sourceType.AssemblyName );

        }
        else
        {
            enclosingTypeName = sourceType;
        }
        using ( var cookie = AssemblyLoadHelper.Activity( string.Format( "{0}: Mapping type {1}. ({2} -> {3})", this,
                                                                     sourceType, this.SourceContext,
                                                                     this.TargetContext ) ) )
        {
            // Try the type mapping policies.
            foreach ( var policy in this.policies )
            {
                // Distinct below relies on AssemblyQualifiedTypeName equality to collapse
                // duplicate answers from one policy.
                var candidates = policy.ResolveType( enclosingTypeName, this.TargetContext ).ToList();

                if ( candidates.Any() )
                {
                    var distinctCandidates = candidates.Distinct().ToList();

                    // Once any policy returns candidates, later policies are never consulted, even
                    // when this one turns out ambiguous.
                    if ( distinctCandidates.Count == 1 )
                    {
                        var assemblyName = distinctCandidates[0].AssemblyName;
                        AssemblyLoadHelper.WriteLine( string.Format(
                                                   "The policy {0} returns a single candidate: {1}.",
                                                   policy, assemblyName ) );
                        return new AssemblyQualifiedTypeName( sourceType.TypeName, assemblyName );
                    }

                    AssemblyLoadHelper.WriteLine( string.Format(
                                               "The policy {0} returns several candidate(s): {1} ",
                                               policy, string.Join( ", ", distinctCandidates ) ) );

                    // we have several candidates. To choose one, give priority to the ones that have the same simple name.
                    var best = distinctCandidates.Where( a => a.AssemblyName.Name == sourceType.AssemblyName.Name ).ToList();
                    // Example: candidates in assemblies A and B, source assembly named B: B is
                    // chosen. If none or several candidates are named B, the match is ambiguous.
                    if ( best.Count == 1 )
                    {
                        var assemblyName = best[0].AssemblyName;
                        AssemblyLoadHelper.WriteLine(
                            string.Format( "Giving priority to {0} because it has the same assembly name as the source type.",
                                           assemblyName ) );
                        return new AssemblyQualifiedTypeName( sourceType.TypeName, assemblyName );
                    }

                    // With DontThrowException, ambiguity becomes the null name, which MapType then
                    // caches.
                    if ( (bindingOptions & BindingOptions.DontThrowException) != 0 )
                    {
                        return AssemblyQualifiedTypeName.Null;
                    }
                    throw new BindingException( string.Format(
                                                 "Ambiguous match: need to map '{0}' and have several candidates: '{1}.",
                                                 sourceType, string.Join( "', '", distinctCandidates ) ) );
                }
            }
        }

        // Reached when there are no policies or every policy returned no candidates.
        AssemblyLoadHelper.WriteLine( "No type mapping found." );

        return AssemblyQualifiedTypeName.Null;
    }
}
