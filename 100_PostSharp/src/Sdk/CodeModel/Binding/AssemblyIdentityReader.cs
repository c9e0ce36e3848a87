/*
 * Reads an assembly's identity straight from its PE image and metadata tables, without loading the
 * assembly, and caches the result per file path. The static GetAssemblyBindingIdentity asks
 * SystemServiceLocator for a reader, and the static constructor registers a default instance
 * there. The virtual GetAssemblyBindingIdentityImpl checks the shared cache and falls back to
 * ReadAssemblyIdentity. ReadAssemblyIdentity takes the name, version, culture, key token and MVID
 * from metadata and derives the processor architecture. It takes the target framework from the
 * caller, else from a TargetFrameworkAttribute, else from the file path. MatchesCustomAttribute
 * and FindDeclaringType trace an attribute constructor back to its type name for those attribute
 * checks.
 */
#pragma warning disable CA1507 // Use nameof to express symbol names

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using NuGet.Versioning;
#pragma warning disable CA1416
using EarlyTraceSource = PostSharp.EarlyTrace;
using PostSharp.Extensibility;
using PostSharp.Extensibility.BuildTimeLogging;
using PostSharp.Platform;
using PostSharp.Reflection;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.MetadataImplementation;
using CoreProfileSource = PostSharp.CoreBenchmark;
using System.Reflection;
using NuGet.Frameworks;
using PostSharp.Common.Buffers;

namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// Reads the current assembly identity from disk.
    /// </summary>
    public class AssemblyIdentityReader : IAssemblyIdentityReader
    {
        /// <summary>
        /// Shared by all instances and keyed by file name with ordinal comparison, so the same file
        /// reached through differently cased or relative paths gets separate entries.
        /// ReadAssemblyIdentity writes it after each successful read, and
        /// GetAssemblyBindingIdentityImpl rewrites an entry when it adds a target framework. Null
        /// results are never stored, so a non-assembly file is reopened on every request.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IAssemblyIdentity> cache =
            new ConcurrentDictionary<string, IAssemblyIdentity>( StringComparer.Ordinal );

        /// <summary>
        /// Initializes the <see cref="AssemblyIdentityReader"/> class.
        /// </summary>
        static AssemblyIdentityReader()
        {
            // Runs before the first access to any static member, so a reader is registered before
            // the static GetAssemblyBindingIdentity first asks the locator for one.
            SystemServiceLocator.SetService<IAssemblyIdentityReader>( new AssemblyIdentityReader() );
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyIdentityReader"/> class.
        /// </summary>
        private protected AssemblyIdentityReader()
        {
        }

        /// <summary>
        /// Gets an <see cref="IAssemblyIdentity"/> corresponding to a given assembly file.
        /// </summary>
        /// <param name="fileName">Assembly binary file.</param>
        /// <param name="targetFramework">.NET Framework version to which to bind the assembly identity.</param>
        /// <returns>An assembly identity, or <b>null</b> if the file is not a valid assembly file or if the file does not exist.</returns>
        public static IAssemblyIdentity? GetAssemblyBindingIdentity( string fileName, BindingContext bindingContext = BindingContext.Default,
                                                              FrameworkName? targetFramework = null )
            => SystemServiceLocator.GetService<IAssemblyIdentityReader>().GetAssemblyBindingIdentity( fileName, bindingContext, targetFramework );

        /// <summary>
        /// The interface entry point only forwards to the virtual implementation, so derived
        /// classes in this assembly customise behaviour by overriding
        /// GetAssemblyBindingIdentityImpl.
        /// </summary>
        IAssemblyIdentity? IAssemblyIdentityReader.GetAssemblyBindingIdentity ( string fileName, BindingContext bindingContext, FrameworkName? targetFramework )
            => this.GetAssemblyBindingIdentityImpl ( fileName, bindingContext, targetFramework );

        /// <summary>
        /// A framework passed in is only applied when the cached identity has none. Example: a file
        /// read with no attribute and no recognisable path is cached with a null TargetFramework; a
        /// later call passing .NETFramework,Version=v4.7.2 replaces the entry with a copy carrying
        /// that framework, and calls after that get v4.7.2 whatever framework they pass.
        /// </summary>
        private protected virtual IAssemblyIdentity? GetAssemblyBindingIdentityImpl ( string fileName, BindingContext bindingContext, FrameworkName? targetFramework )
        {
            IAssemblyIdentity? assemblyIdentity;

            if ( !AssemblyIdentityReader.cache.TryGetValue( fileName, out assemblyIdentity ) )
            {
                // On a miss the pushed framework goes into the read, and ReadAssemblyIdentity
                // stores the result in the cache itself.
                assemblyIdentity = ReadAssemblyIdentity( fileName, null, targetFramework );
            }

            if ( assemblyIdentity == null )
            {
                return null;
            }

            if ( assemblyIdentity.TargetFramework == null && targetFramework != null )
            {
                assemblyIdentity = assemblyIdentity.WithTargetFramework( targetFramework );
                // The enriched identity replaces the cached one, so later callers see the
                // framework without passing it again.
                AssemblyIdentityReader.cache[fileName] = assemblyIdentity;
            }

            // A zero binding context returns the cached object itself; any other value goes
            // through SetBindingContext, and the cache keeps its stored context.
            if ( bindingContext == 0 )
            {
                return assemblyIdentity;
            }
            else
            {
                return assemblyIdentity.SetBindingContext( bindingContext );
            }
        }

        /// <summary>
        /// Returns null for a non-PE file or one without an Assembly row. When publicTypes is
        /// given, it also appends the namespace and name of each top-level public type. A non-null
        /// targetFramework is kept and never overwritten by the attribute.
        /// </summary>
        internal static IAssemblyIdentity? ReadAssemblyIdentity( string fileName, List<Tuple<string, string>>? publicTypes = null, FrameworkName? targetFramework = null )
        {
            using ( CoreProfileSource.Miscellaneous?.Measure( "AssemblyIdentityReader" ) )
            using ( EarlyTraceSource.AssemblyBinder?.Activity( "Reading assembly identity for {0}. Pushed targetFramework={1}", fileName, targetFramework ) )
            {

                // GetPeReader returns null for a file that is not a PE image, which ends the read
                // with null.
                using ( FileImage fileImage = MappedFileImage.GetFileImage( fileName ) )
                {
                    PeReader peReader = PeReader.GetPeReader( fileImage );

                    if ( peReader == null )
                    {
                        EarlyTraceSource.AssemblyBinder?.WriteLine( "Not a PE file: returning null." );
                        return null;
                    }

                    using (MetadataTables metadata = MetadataTables.GetInstance( peReader.MetadataReader ))
                    {
                        // A PE file with metadata but no Assembly row, such as a module without a
                        // manifest, has no assembly identity.
                        if (metadata.AssemblyTable.RowCount == 0)
                        {
                            EarlyTraceSource.AssemblyBinder?.WriteLine( "No Assembly table: returning null." );
                            return null;
                        }

                        // The Assembly table holds at most one row, so row 0 describes the
                        // manifest.
                        MetadataRow assemblyRow = metadata.AssemblyTable.GetRow( 0 );


                        string name = metadata.AssemblyNameColumn.GetValue( assemblyRow );
                        var flags =(AssemblyAttributes) metadata.AssemblyFlagsColumn.GetValue( assemblyRow );
                        string? culture = metadata.AssemblyLocaleColumn.GetValue( assemblyRow );
                        byte[] publicKey = metadata.AssemblyPublicKeyColumn.GetValueByteArray( assemblyRow );
                        byte[] keyToken = AssemblyNameHelper.ComputeKeyToken( publicKey );

                        Version version;

                        // Only an assembly with a key token keeps its metadata version; every
                        // other assembly is given 0.0.0.0.
                        if ( keyToken != null )
                        {
                            version = new Version(
                                (int) metadata.AssemblyMajorVersionColumn.GetValue( assemblyRow ),
                                (int) metadata.AssemblyMinorVersionColumn.GetValue( assemblyRow ),
                                (int) metadata.AssemblyBuildNumberColumn.GetValue( assemblyRow ),
                                (int) metadata.AssemblyRevisionNumberColumn.GetValue( assemblyRow ) );
                        }
                        else
                        {
                            version = new Version( 0, 0, 0, 0 );
                        }

                        // Combines the PE kind, target machine, image attributes, assembly flags
                        // and metadata version string into one architecture value.
                        AssemblyProcessorArchitecture architecture =
                            ModuleDeclaration.GetProcessorArchitecture(
                                peReader.ImageProperties.Kind,
                                peReader.ImageProperties.TargetMachine,
                                peReader.ImageProperties.Attributes,
                                flags,
                                peReader.ImageProperties.MetadataProperties.VersionString
                            );

                        bool isReferenceAssembly = false;
                        bool isUnmanagedAssembly = false;

                        // An architecture of None marks a reference assembly; any other value sets
                        // isUnmanagedAssembly, which the attribute scan below may clear when it
                        // finds ReferenceAssemblyAttribute.
                        if ( architecture == AssemblyProcessorArchitecture.None )
                        {
                            isReferenceAssembly = true;
                        }
                        else
                        {
                            // in some cases, ProcessorArchitecture.None imply a reference assembly.
                            isUnmanagedAssembly = true;
                        }

                        // Look for a TargetFramework assembly attribute.
                        if ((targetFramework == null || isUnmanagedAssembly)
                            && metadata.CustomAttributeTable.RowCount > 0)
                        {
                            // The scan runs only when there is still something to learn: a
                            // framework not pushed by the caller, or a reference-assembly marker
                            // still to check. It walks rows from the start of the table.
                            MetadataRow customAttributeRow = metadata.CustomAttributeTable.GetRow( 0 );
                            while ( !customAttributeRow.IsNull )
                            {
                                MetadataToken parent = metadata.CustomAttributeParentColumn.GetValue( customAttributeRow );
                                // Only attributes applied to the assembly itself count; attributes
                                // on types or members are skipped.
                                if (parent.TokenType == TokenType.Assembly)
                                {
                                    MetadataToken customAttributeType =
                                         metadata.CustomAttributeTypeColumn.GetValue(customAttributeRow );

                                    // A framework pushed by the caller, or one found earlier, is
                                    // never replaced by the attribute.
                                    if ( targetFramework == null && MatchesCustomAttribute( customAttributeType, "System.Runtime.Versioning", "TargetFrameworkAttribute", metadata) )
                                    {
                                        // Per the ECMA-335 custom attribute blob format, the value
                                        // starts with a 16-bit prolog, which is skipped, followed
                                        // by the length-prefixed string argument of the
                                        // constructor.
                                        metadata.CustomAttributeValueColumn.GetValueBufferReader( customAttributeRow, out BufferReader reader );
                                        reader.ReadInt16();
                                        targetFramework = new FrameworkName( reader.ReadPrefixedString() );
                                        EarlyTraceSource.AssemblyBinder?.WriteLine("Found a TargetFrameworkAttribute: {0}.", targetFramework);
                                    }
                                    
                                    // Finding this attribute turns an assembly classed as
                                    // unmanaged into a reference assembly, which also satisfies
                                    // the stop condition below once a framework is known.
                                    if ( isUnmanagedAssembly && MatchesCustomAttribute( customAttributeType, "System.Runtime.CompilerServices", "ReferenceAssemblyAttribute", metadata ) )
                                    {
                                        isReferenceAssembly = true;
                                        isUnmanagedAssembly = false;
                                        EarlyTraceSource.AssemblyBinder?.WriteLine("Found a ReferenceAssemblyAttribute.");
                                    }

                                    // Stops as soon as the framework is known and the assembly is
                                    // no longer classed as unmanaged.
                                    if (!isUnmanagedAssembly && targetFramework != null)
                                    {
                                        // We have found all that we need.
                                        break;
                                    }
                                }
                                
                                // The table is sorted by parent and the single assembly row has
                                // index 1, so the first row whose parent index exceeds 1 ends the
                                // scan.
                                if ( parent.Index > 1 )
                                {
                                    // We are already over Assembly-1, no need to continue parsing.
                                    break;
                                }

                                customAttributeRow = metadata.CustomAttributeTable.GetNextRow( customAttributeRow );
                            }
                        }

                        if (targetFramework == null)
                        {
                            // Try to estimate the framework from assembly path.
                            // There are several cases where no TargetFramework attribute is present:
                            // - assemblies that don't have any public API outside mscorlib
                            // - reference assemblies without ReferenceAssemblyAttribute (like .NET 5)
                            targetFramework = GetFrameworkNameFromPath( fileName );
                        }

                        // Public type collection runs only when a list is supplied;
                        // GetAssemblyBindingIdentityImpl passes null and skips it.
                        if ( publicTypes != null && metadata.TypeDefTable.RowCount > 0 )
                        {
                            MetadataRow typeRow = metadata.TypeDefTable.GetRow( 0 );
                            while ( !typeRow.IsNull )
                            {
                                TypeAttributes attributes = (TypeAttributes) metadata.TypeDefFlagsColumn.GetValue( typeRow );
                                // Masking with NestedFamORAssem keeps the visibility bits, and
                                // equality with Public selects top-level public types only, so
                                // nested public types are left out.
                                if ( ( attributes & TypeAttributes.NestedFamORAssem ) == TypeAttributes.Public )
                                {
                                    string ns = metadata.TypeDefNamespaceColumn.GetValue( typeRow );
                                    string n = metadata.TypeDefNameColumn.GetValue( typeRow );
                                    publicTypes.Add( new Tuple<string, string>( ns, n ) );
                                }
                                typeRow = metadata.TypeDefTable.GetNextRow( typeRow );
                            }
                        }

                        // Look for fields of the module table.
                        MetadataRow moduleRow = metadata.ModuleTable.GetRow( 0 );
                        // The MVID comes from the first Module table row.
                        Guid mvid = metadata.ModuleMvidColumn.GetValue( moduleRow );

                        // Always built with the default binding context;
                        // GetAssemblyBindingIdentityImpl applies any other context on return.
                        StandaloneAssemblyIdentity identity
                            = new StandaloneAssemblyIdentity( BindingContext.Default, fileName, mvid, name, version, culture, keyToken, architecture, targetFramework, isReferenceAssembly, false );


                        // Overwrites any earlier entry for the same path, so a fresh read replaces
                        // a stale identity.
                        cache[fileName] = identity;

                        return identity;
                    }
                }
            }
        }

        /// <summary>
        /// Recognises a path with a Microsoft\Framework\&lt;identifier&gt;\v&lt;version&gt;
        /// sequence. Example: ...\Microsoft\Framework\.NETFramework\v4.7.2\mscorlib.dll finds
        /// Microsoft and Framework, so the identifier is .NETFramework and the version is v4.7.2.
        /// That yields ".NETFramework,Version=v4.7.2", which NuGet parses into a FrameworkName. Any
        /// other path returns null.
        /// </summary>
        private static FrameworkName? GetFrameworkNameFromPath( string assemblyPath )
        {
            using var logger = EarlyTraceSource.AssemblyBinder?.Activity( "Getting the framework name from path '{0}'.", assemblyPath );

            // Split the assembly path into components
            string[] assemblyPathComponents = assemblyPath.Split(Path.DirectorySeparatorChar);

            // Find the index of the directory that follows "Microsoft\Framework"
            int frameworkIndex = -1;

            // Stopping four short of the end guarantees that the identifier, the version and at
            // least one more component follow the match, so later indexing stays in range.
            for ( int i = 0; i < assemblyPathComponents.Length - 4; i++ )
            {
                try
                {
                    if (String.Equals( assemblyPathComponents[i], "Microsoft", StringComparison.OrdinalIgnoreCase)
                        && String.Equals(assemblyPathComponents[i+1], "Framework", StringComparison.OrdinalIgnoreCase))
                    {
                        // The identifier directory is two components after Microsoft, and the
                        // version directory follows it.
                        frameworkIndex = i + 2;
                        break;
                    }
                }
                catch ( Exception )
                {
                    EarlyTraceSource.AssemblyBinder?.WriteLine( "Exception when trying to parse {0}", assemblyPathComponents[i + 1] );
                }
            }


            if ( frameworkIndex >= 0 )
            {
                string version = assemblyPathComponents[frameworkIndex + 1];

                EarlyTraceSource.AssemblyBinder?.WriteLine("Detected SDK path, framework version is {0}.", version);

                // The version must start with "v" and the rest must parse as a System.Version, so
                // "v4.7.2" passes and "vNext" does not.
                if ( version.StartsWith("v", StringComparison.Ordinal) && System.Version.TryParse(version.Substring(1), out _) )
                {
                    string netCoreFrameworkName = $"{assemblyPathComponents[frameworkIndex]},Version={version}";

                    // NuGetFramework.Parse reports names it cannot map as unsupported rather than
                    // throwing; they give null here.
                    FrameworkName? GetSupportedFrameworkName(string frameworkName)
                    {
                        var framework = NuGetFramework.Parse(frameworkName);
                        if ( !framework.IsUnsupported )
                        {
                            EarlyTraceSource.AssemblyBinder?.WriteLine( "Returning {0}.", framework);
                            return framework.ToFrameworkName();
                        }

                        EarlyTraceSource.AssemblyBinder?.WriteLine("The NuGet framework {0} is unsupported.", framework);
                        return null;
                    }

                    var framework = GetSupportedFrameworkName(netCoreFrameworkName);
                    if (framework != null)
                        return framework;
                }
                else
                {
                    EarlyTraceSource.AssemblyBinder?.WriteLine( "Cannot parse the version number." );
                }
            }

            // Reached when no SDK-style path was found or its framework could not be parsed or
            // mapped.
            return null;
        }

#pragma warning disable CA1507
        /// <summary>
        /// Compares the constructor's declaring type with the expected namespace and name, ignoring
        /// case. Constructors defined in this assembly are resolved through the TypeDef table;
        /// referenced constructors are resolved through the MemberRef parent, and only a TypeRef
        /// parent is handled. Any other token kind gives false.
        /// </summary>
        private static bool MatchesCustomAttribute( MetadataToken attributeConstructor, string @namespace, string name, MetadataTables tables )
        {
            MetadataToken declaringTypeToken;
            MetadataRow declaringTypeRow;
            string typeName, typeNamespace;


            switch (attributeConstructor.TokenType)
            {
                // A MethodDef row does not store its owner, so the declaring type is found by
                // searching the method ranges of the TypeDef rows.
                case TokenType.MethodDef:
                    // Find the declaring type.
                    declaringTypeToken = FindDeclaringType( attributeConstructor, tables );
                    if ( declaringTypeToken.IsNull )
                        return false;
                    declaringTypeRow = tables.TypeDefTable.GetRow( declaringTypeToken );
                    typeName = tables.TypeDefNameColumn.GetValue( declaringTypeRow );
                    typeNamespace = tables.TypeDefNamespaceColumn.GetValue(declaringTypeRow);
                    break;

                case TokenType.MemberRef:
                    // Find the declaring type of the member reference.
                    MetadataToken declaringTypeOrMethodDefin = 
                        tables.MemberRefClassColumn.GetValue( tables.MemberRefTable.GetRow( attributeConstructor ) );

                    // Parents other than TypeRef, such as a TypeSpec for a generic attribute, are
                    // not matched.
                    switch (declaringTypeOrMethodDefin.TokenType)
                    {
                        case TokenType.TypeRef:
                            MetadataRow typeRefRow = tables.TypeRefTable.GetRow( declaringTypeOrMethodDefin );
                            typeName = tables.TypeRefNameColumn.GetValue( typeRefRow );
                            typeNamespace = tables.TypeRefNamespaceColumn.GetValue( typeRefRow );
                            break;
                        default:
                            return false;
                    }
                    break;

                default:
                    return false;
            }

            return string.Equals( typeNamespace, @namespace, StringComparison.OrdinalIgnoreCase ) && string.Equals( typeName, name, StringComparison.OrdinalIgnoreCase );
        }

        /// <summary>
        /// Scans every TypeDef row in order and returns the first whose method list range contains
        /// the constructor index. Example: with type A owning methods 1 to 3 and type B owning 4 to
        /// 6, constructor index 5 returns B's token. Types without methods have a null first token
        /// and are skipped. No match returns MetadataToken.Null.
        /// </summary>
        private static MetadataToken FindDeclaringType( MetadataToken constructorToken, MetadataTables tables )
        {
            // Search in all type definitions.
            MetadataRow typeDefRow = tables.TypeDefTable.GetRow(0);
            while ( !typeDefRow.IsNull )
            {
                // Get the methods of this type.
                tables.TypeDefMethodListColumn.GetValueRange( typeDefRow, out MetadataToken firstMethodToken, out MetadataToken lastMethodToken );
                if ( !firstMethodToken.IsNull
                     && firstMethodToken.Index <= constructorToken.Index
                     && constructorToken.Index <= lastMethodToken.Index )
                {
                    return tables.TypeDefTable.GetToken( typeDefRow );
                }

                typeDefRow = tables.TypeDefTable.GetNextRow( typeDefRow );
            }

            EarlyTraceSource.AssemblyBinder?.WriteLine( "Cannot find the declaring type of the custom attribute constructor {0}.", constructorToken );
            return MetadataToken.Null;
        }
    }
}
