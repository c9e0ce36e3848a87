/*
 * Synthesizes an implementation assembly for a reference assembly and caches it on disk, under a
 * path keyed by algorithm version, native framework, and the reference assembly's name, version,
 * public key token and GUID. BuildCore loads the reference assembly into the reference domain, and
 * a compatible runtime assembly, if any, into a runtime-only domain. For each public or exported
 * type, it either writes a forwarder to the runtime or native framework assembly that defines it,
 * or copies the type's externally visible shape. Copying runs in two phases: all type definitions
 * and generic parameters are created and recorded in maps, then constraints, base types,
 * interfaces, members and interface implementations are filled in. Initialize must be called
 * before Build, since it sets both domains.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using PostSharp.Extensibility;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Extensibility;
using PostSharp.Serialization;
using PostSharp.Sdk.Extensibility.Platforms;
using PostSharp.Sdk.Utilities;
using PostSharp.Reflection;

#pragma warning disable 1570

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Produces a facade assembly for a target framework, i.e. an assembly that forwards every public type
    /// to the runtime or native framework assembly defining it, and contains a copy of the public shape of the other types.
    /// </summary>
    internal sealed class FacadeAssemblyBuilder
    {
        /// <summary>
        /// Domain holding the reference assemblies; assigned by Initialize and null until then, so
        /// calling Build first dereferences null.
        /// </summary>
        private Domain referenceDomain;
        /// <summary>
        /// Index used to find which native framework assemblies define a given type name when the
        /// runtime assembly does not provide the type.
        /// </summary>
        private readonly FileIndexTypeBindingPolicy nativeFrameworkFileIndex;
        /// <summary>
        /// Cache directory for built facades; every facade written or reused by BuildCore lives
        /// here, and the cross-process lock is taken on this path.
        /// </summary>
        private readonly string directory;
        /// <summary>
        /// Native platform of the project; it supplies the framework name for the cache path and
        /// decides whether a runtime assembly is compatible.
        /// </summary>
        private readonly PlatformInfo nativePlatformInfo;
        /// <summary>
        /// Runtime-only domain derived from the reference domain by Initialize; runtime assemblies
        /// are loaded into it and facade modules are created in it.
        /// </summary>
        private Domain runtimeDomain;
        private readonly Project project;

        /// <summary>
        /// Version of the algorithm that synthesizes a native assembly from a project reference. Update the number below
        /// whenever you modify this algorithm, in order to ensure that the cached assemblies are re-built.
        /// </summary>
        private const int algorithmVersion = 9;

        /// <summary>
        /// Example: with algorithmVersion 9 and a profile-less framework name printing as
        /// .NETFramework,Version=v4.5, facades go under
        /// &lt;cache&gt;/FacadeAssemblies/v9/.NETFramework,Version=v4.5, so another algorithm
        /// version or framework uses a separate folder.
        /// </summary>
        public FacadeAssemblyBuilder( Project project, FileIndexTypeBindingPolicy nativeFrameworkFileIndex )
        {
            this.project = project;
            this.nativeFrameworkFileIndex = nativeFrameworkFileIndex;

            this.nativePlatformInfo = project.GetService<PlatformInfoFactory>( true ).GetNativePlatform();
            this.directory = Path.GetFullPath(
                Path.Combine( CommonDirectory.Cache, "FacadeAssemblies",
                    "v" + algorithmVersion.ToString( CultureInfo.InvariantCulture ),
                    this.nativePlatformInfo.FrameworkName.RemoveProfile().ToString() ) );
        }

        /// <summary>
        /// Must run before Build or BuildCore, since both domains that BuildCore reads are set
        /// here.
        /// </summary>
        internal void Initialize( Domain domain )
        {
            this.referenceDomain = domain;
            this.runtimeDomain = Domain.CreateRuntimeOnlyDomain( domain );
        }


        /// <summary>
        /// Gets the location of an implementation assembly for a given reference assembly. The implementation
        /// assembly either exists already (<see cref="ProjectReference.RuntimePath"/> isn't <b>null</b>) or
        /// the method synthetizes it.
        /// </summary>
        /// <returns>Path to the implementation assembly.</returns>
        public string Build( ProjectReference projectReference )
        {
            // When benchmarking is off, the null-conditional call yields null and the using
            // statement does nothing on exit.
            using ( CoreBenchmark.Miscellaneous?.Measure("FacadeAssemblyBuilder") )
            {
                return this.BuildCore( projectReference );
            }
        }

        /// <summary>
        /// Gets the location of an implementation assembly for a given reference assembly. The implementation
        /// assembly either exists already (<see cref="ProjectReference.RuntimePath"/> isn't <b>null</b>) or
        /// the method synthetizes it.
        /// </summary>
        /// <returns>Path to the implementation assembly.</returns>
        public string BuildCore( ProjectReference projectReference )
        {
            AssemblyLoadHelper.WriteLine( "Getting a facade assembly for {0}.", projectReference );

            // Source-to-facade maps, filled while types are created and read back in the
            // completion phase; CopyMembers also reads newMethods to link property and event
            // accessors.
            Dictionary<TypeDefDeclaration, TypeDefDeclaration> newTypeDefs = new Dictionary<TypeDefDeclaration, TypeDefDeclaration>();
            Dictionary<MethodDefDeclaration, MethodDefDeclaration> newMethods = new Dictionary<MethodDefDeclaration, MethodDefDeclaration>();
            Dictionary<GenericParameterDeclaration, GenericParameterDeclaration> newGenericParameters = new Dictionary<GenericParameterDeclaration, GenericParameterDeclaration>();

            IAssemblyIdentity referenceAssemblyName = projectReference.ReferenceAssemblyName;

            // Reuses the reference assembly if the reference domain already holds it; otherwise
            // loads it lazily and metadata-only from its path.
            AssemblyEnvelope referenceAssembly =
                this.referenceDomain.GetAssembly( referenceAssemblyName, BindingOptions.OnlyExisting | BindingOptions.DontThrowException, 
                    LoadAssemblyOptions.None )
                        ?? this.referenceDomain.LoadAssembly( referenceAssemblyName.Path,
                            LoadAssemblyOptions.LazyLoading | LoadAssemblyOptions.MetadataOnly );

            // Stays null unless a usable runtime assembly exists; in that case every type is
            // either forwarded to a native framework assembly found by the index or copied.
            AssemblyEnvelope runtimeAssembly = null;
            
            // A runtime assembly serves as forwarding target only when it has a path, is not a
            // WinMD and the native platform reports it compatible.
            if ( projectReference.RuntimePath != null && 
                projectReference.RuntimeAssemblyName.ProcessorArchitecture != AssemblyProcessorArchitecture.WinMD &&
                this.nativePlatformInfo.IsAssemblyCompatible( projectReference.RuntimeAssemblyName, out _ ))
            {
                // PrepareFacadeAssembly gives the facade the reference assembly's name, version,
                // culture and key, so a runtime assembly matching that name would share the
                // facade's identity; null is returned instead of a path.
                if ( projectReference.RuntimeAssemblyName.DefinitionMatchesReferenceResolved( projectReference.ReferenceAssemblyName ) )
                {
                    AssemblyLoadHelper.WriteLine( "Cannot build a facade assembly because the runtime assembly '{0}' has exactly the same name as the reference assembly.", projectReference.RuntimePath );

                    return null;
                }
                else
                {
                    AssemblyLoadHelper.WriteLine( "Found the runtime assembly {0}. It will be used as the target for the facade assembly.", projectReference.RuntimeAssemblyName );
                    // Loaded into the runtime domain under the native binding context, reusing an
                    // already loaded copy when there is one.
                    runtimeAssembly = this.runtimeDomain.GetAssembly( projectReference.RuntimeAssemblyName.SetBindingContext( BindingContext.Native ),
                                                                      BindingOptions.OnlyExisting | BindingOptions.DontThrowException, LoadAssemblyOptions.None )
                                            ?? this.runtimeDomain.LoadAssembly( projectReference.RuntimePath, LoadAssemblyOptions.LazyLoading | LoadAssemblyOptions.MetadataOnly );
                }
            }

            // Find the assembly path that we want.

            string assemblyPath = Path.Combine( this.directory, 
                                                string.Format( CultureInfo.InvariantCulture,
                                                "{0}__{1}_{2}_{3}.dll",
                                                referenceAssembly.Name,
                                                referenceAssembly.Version,
                                                HashHelper.FormatHex(referenceAssembly.GetPublicKeyToken()),
                                                referenceAssembly.Guid.ToString()) );

            if ( File.Exists( assemblyPath ) )
            {
                AssemblyLoadHelper.WriteLine( "The facade assembly already exists at {0}.", assemblyPath );

                return assemblyPath;
            }

            // Checks whether there is already an assembly that we can use.

            using ( CoreSystemLock.Acquire( this.directory, TimeSpan.MaxValue, CancellationToken.None, assemblyPath ) )
            {
                // Checked again under the lock because another thread or process may have written
                // the facade while this one waited.
                if ( File.Exists( assemblyPath ) )
                {
                    AssemblyLoadHelper.WriteLine( "The facade assembly already exists at {0}.", assemblyPath );

                    return assemblyPath;
                }

                // The cache directory is created only when a facade actually has to be written.
                if ( !Directory.Exists( this.directory ) )
                    Directory.CreateDirectory( this.directory );

                // This warning is written only when a facade is built, not when a cached one is
                // returned.
                CoreMessageSource.Instance.Write(
                    MessageLocation.Unknown,
                    SeverityType.Warning,
                    "PS0220",
                    new object[]
                    {
                        "a facade assembly for " + referenceAssembly.GetBindingIdentity(),
                        "runtime",
                        this.nativePlatformInfo.FrameworkName
                    } );

                // Build the new assembly envelope.

                AssemblyEnvelope facadeAssembly = PrepareFacadeAssembly( this.runtimeDomain, assemblyPath, referenceAssembly );

                // Build the new declarations.

                IEnumerable<ITypeDeclaration> types =
                    referenceAssembly.Modules.SelectMany( module => module.Types )
                    .Where( t => t.Visibility == Visibility.Public )
                    .Cast<ITypeDeclaration>()
                    .Union( referenceAssembly.ManifestModule.AssemblyManifest.ExportedTypes );

                // Public types of every module and exported types of the manifest are merged with
                // Union, which drops duplicates. A type forwards to the runtime assembly if that
                // assembly defines or exports the same name. Otherwise, it forwards to a native
                // framework assembly found by the index, or else it is copied into the facade.
                foreach ( ITypeDeclaration type in types )
                {
                    // Check if the runtime assembly defines or exports the type.

                    IAssemblyName typeForwarder = null;
                    if ( runtimeAssembly != null )
                    {
                        // Matching is by name only, first among the runtime assembly's definitions
                        // and then among its own exported types.
                        INamedMetadataDeclaration runtimeType = runtimeAssembly.GetTypeDefinition( type.Name, BindingOptions.DontThrowException )
                                                                ?? runtimeAssembly.ManifestModule.AssemblyManifest.ExportedTypes.GetByName( type.Name );

                        if (runtimeType != null)
                        {
                            typeForwarder = runtimeAssembly;
                        }
                    }

                    // Otherwise, look for the type in the native framework.
                    if ( typeForwarder == null )
                    {
                        // Zero matches leave the type to be copied, and one match is used
                        // directly. With several, the match named like the reference assembly is
                        // used if it is unique. For example, a type found in A and B with
                        // reference assembly A forwards to A, while no such match, or two named A,
                        // throws AssertionFailedException.
                        List<IAssemblyName> nativeAssemblies = this.nativeFrameworkFileIndex.FindAssemblies(type.Name).ToList();

                        IAssemblyName nativeAssembly;
                        if (nativeAssemblies.Count == 1)
                        {
                            nativeAssembly = nativeAssemblies[0];
                        } 
                        else if (nativeAssemblies.Count > 1)
                        { 
                            // There are multiple assemblies that define this type and we don't know which one to choose.
                            // Let's first see if there's a source assembly with the same name.
                            var targetAssemblyInList = nativeAssemblies.Where(n => n.Name == referenceAssembly.Name).ToList();

                            if (targetAssemblyInList.Count == 1)
                            {
                                // There's an assembly with the same and the type was found there, let's go with that.
                                nativeAssembly = targetAssemblyInList[0];
                            }
                            else
                            {
                                throw new AssertionFailedException(
                                    $"The type {type} is defined in several assemblies, and we don't know how to resolve the ambiguity.");
                            }
                        }
                        else
                        {
                            nativeAssembly = null;
                        }

                        if ( nativeAssembly != null )
                        {
                            // The native framework assembly name is re-bound to the native context
                            // before it becomes the forwarding target.
                            typeForwarder = nativeAssembly.SetBindingContext( BindingContext.Native );
                        }
                    }

                    // Forwarded types get an exported-type entry, including their nested types;
                    // all others become copied definitions whose members are added in the
                    // completion phase.
                    if ( typeForwarder != null )
                    {
                        CreateExportedType( type, facadeAssembly, typeForwarder );
                    }
                    else
                    {
                        CreateTypeDef( type, facadeAssembly, newTypeDefs, newGenericParameters );
                    }
                }

                // Complete all declarations.
                CompleteGenericParameters( newGenericParameters );
                // Order matters here. Generic parameter constraints are translated first.
                // CompleteTypeDef then creates the methods and records them in newMethods. Only
                // after every type is completed does CompleteMethodDef translate interface method
                // implementations.
                foreach ( KeyValuePair<TypeDefDeclaration, TypeDefDeclaration> cTypeDef in newTypeDefs )
                    CompleteTypeDef( cTypeDef.Key, cTypeDef.Value, newMethods );

                foreach ( KeyValuePair<MethodDefDeclaration, MethodDefDeclaration> method in newMethods )
                    CompleteMethodDef( method.Key, method.Value );

                // Save the assembly.
                AssemblyLoadHelper.WriteLine( "Writing the facade assembly at {0}.", assemblyPath );
                PeWriterOptions options = new PeWriterOptions( true, false, false, false, false, true, false, false );

                // The facade is signed with a key built from the reference assembly's public key
                // bytes; when StrongNameKey.FromBytes returns null, it is written unsigned.
                StrongNameKey keyPair = StrongNameKey.FromBytes( referenceAssembly.GetPublicKey() );
                StrongNameOptions strongNameOptions =
                    keyPair == null ? StrongNameOptions.None : StrongNameOptions.Sign;

                // The writer is disposed, ending the write, before the path is returned and the
                // lock released.
                using ( PeWriter writer = new PeWriter( facadeAssembly.ManifestModule, options, strongNameOptions, keyPair ) )
                {
                    writer.WriteToDisk( assemblyPath );
                }

                return assemblyPath;
            }
        }

        /// <summary>
        /// Adds an exported-type entry whose implementation is the facade module's reference to the
        /// target assembly, obtained through FindAssembly, then recurses into the source type's
        /// nested types.
        /// </summary>
        private static void CreateExportedType( ITypeDeclaration sourceType, AssemblyEnvelope facadeAssembly, IAssemblyName nativeAssemblyName )
        {
            ExportedTypeDeclaration exportedType = new ExportedTypeDeclaration
                                                       {
                                                           Attributes = (System.Reflection.TypeAttributes) 0x00200000,
                                                           Name = sourceType.Name,
                                                           Implementation =
                                                               facadeAssembly.ManifestModule.FindAssembly(
                                                               nativeAssemblyName, BindingOptions.Default )
                                                       };

            facadeAssembly.ManifestModule.AssemblyManifest.ExportedTypes.Add( exportedType );
            CreateNestedExportedTypes( sourceType, exportedType );
        }

        /// <summary>
        /// Nested exported types carry only a name, and their implementation is the enclosing
        /// exported type rather than an assembly; recursion follows the source nesting to any
        /// depth.
        /// </summary>
        private static void CreateNestedExportedTypes( ITypeDeclaration sourceType, ExportedTypeDeclaration facadeExportedType )
        {
            foreach ( ITypeDeclaration nestedType in sourceType.NestedTypes )
            {

                ExportedTypeDeclaration nestedExportedType = new ExportedTypeDeclaration
                {
                    Name = nestedType.Name,
                    Implementation = facadeExportedType
                };

                facadeExportedType.NestedTypes.Add( nestedExportedType );
                CreateNestedExportedTypes( nestedType, nestedExportedType );
            }
        }

        /// <summary>
        /// Only the type's header is created here: attributes, name, generic parameters and nested
        /// types. Base type, interfaces and members wait for CompleteTypeDef because they may refer
        /// to copied types not created yet. An exported source type is first resolved to its
        /// definition. Dictionary.Add throws if the same definition is registered twice.
        /// </summary>
        private static void CreateTypeDef( ITypeDeclaration sourceType, AssemblyEnvelope facadeAssembly,
                                          Dictionary<TypeDefDeclaration, TypeDefDeclaration> newTypeDefs,
                                          Dictionary<GenericParameterDeclaration, GenericParameterDeclaration> newGenericParameters )
        {
            TypeDefDeclaration sourceTypeDef = sourceType.GetTypeDefinition();

            TypeDefDeclaration facadeTypeDef = new TypeDefDeclaration
                                                {
                                                    Attributes = sourceTypeDef.Attributes,
                                                    Name = sourceTypeDef.Name
                                                };

            facadeAssembly.ManifestModule.Types.Add( facadeTypeDef );
            newTypeDefs.Add( sourceTypeDef, facadeTypeDef );

            CreateGenericParameters( sourceTypeDef, facadeTypeDef, newGenericParameters );

            CreateNestedTypeDefs( sourceTypeDef, facadeTypeDef, newTypeDefs, newGenericParameters );
        }

        /// <summary>
        /// Every nested type is copied whatever its visibility, and each is registered in
        /// newTypeDefs so CompleteTypeDef fills it in as well.
        /// </summary>
        private static void CreateNestedTypeDefs( TypeDefDeclaration sourceTypeDef, TypeDefDeclaration facadeTypeDef,
                                                  Dictionary<TypeDefDeclaration, TypeDefDeclaration> newTypeDefs,
                                                  Dictionary<GenericParameterDeclaration, GenericParameterDeclaration> newGenericParameters )
        {
            foreach ( TypeDefDeclaration nestedSourceTypeDef in sourceTypeDef.Types )
            {

                TypeDefDeclaration nestedFacadeTypeDef = new TypeDefDeclaration
                                                          {
                                                              Attributes = nestedSourceTypeDef.Attributes,
                                                              Name = nestedSourceTypeDef.Name
                                                          };

                facadeTypeDef.Types.Add( nestedFacadeTypeDef );

                newTypeDefs.Add( nestedSourceTypeDef, nestedFacadeTypeDef );

                CreateGenericParameters( nestedSourceTypeDef, nestedFacadeTypeDef, newGenericParameters );

                CreateNestedTypeDefs( nestedSourceTypeDef, nestedFacadeTypeDef, newTypeDefs, newGenericParameters );
            }
        }

        /// <summary>
        /// Copies name, ordinal and attributes of each type generic parameter; constraints are left
        /// to CompleteGenericParameters since they may name types not yet created.
        /// </summary>
        private static void CreateGenericParameters( TypeDefDeclaration sourceType, TypeDefDeclaration targetType,
                                                     Dictionary<GenericParameterDeclaration, GenericParameterDeclaration> newGenericParameters )
        {
            foreach ( GenericParameterDeclaration sourceGenericParameter in sourceType.GenericParameters )
            {

                GenericParameterDeclaration targetGenericParameter =
                    new GenericParameterDeclaration
                        {
                            Name = sourceGenericParameter.Name,
                            Kind = GenericParameterKind.Type,
                            Ordinal = sourceGenericParameter.Ordinal,
                            Attributes = sourceGenericParameter.Attributes
                        };


                targetType.GenericParameters.Add( targetGenericParameter );
                newGenericParameters.Add( sourceGenericParameter, targetGenericParameter );
            }
        }

        /// <summary>
        /// Runs once all type definitions exist, so each constraint can be cloned and translated
        /// into the facade module.
        /// </summary>
        private static void CompleteGenericParameters( Dictionary<GenericParameterDeclaration, GenericParameterDeclaration> newGenericParameters )
        {
            foreach ( KeyValuePair<GenericParameterDeclaration, GenericParameterDeclaration> pair in newGenericParameters )
            {
                pair.Value.Constraints.AddRangeClonedTranslated( pair.Key.Constraints, pair.Value.Module );
            }
        }

        /// <summary>
        /// Fills in a copied type. Base type and interfaces are translated into the facade module.
        /// Methods, properties and events are copied as signatures only, without bodies, and fields
        /// are filtered as described below.
        /// </summary>
        private static void CompleteTypeDef( TypeDefDeclaration sourceTypeDef, TypeDefDeclaration targetTypeDef, Dictionary<MethodDefDeclaration, MethodDefDeclaration> newMethods )
        {
            ModuleDeclaration targetModule = targetTypeDef.Module;

            if ( sourceTypeDef.BaseType != null )
                targetTypeDef.BaseType = targetModule.GetType( sourceTypeDef.BaseType.TranslateType( targetModule ) );

            foreach ( InterfaceImplementationDeclaration sourceInterface in sourceTypeDef.InterfaceImplementations )
                targetTypeDef.InterfaceImplementations.Add( sourceInterface.ImplementedInterface.TranslateType( targetModule ) );

            foreach ( MethodDefDeclaration sourceMethod in sourceTypeDef.Methods )
            {
                // A method is kept if it is externally visible or implements a method of an
                // externally visible interface; a private explicit implementation of a public
                // interface method is kept, a private helper is skipped.
                if ( !sourceMethod.IsExternallyVisible() &&
                     !sourceMethod.InterfaceImplementations.Any( i => i.ImplementedMethod.DeclaringType.IsExternallyVisible() ) )
                {
                    continue;
                }

                MethodDefDeclaration targetMethod = new MethodDefDeclaration
                                                        {
                                                            Attributes = sourceMethod.Attributes,
                                                            CallingConvention = sourceMethod.CallingConvention,
                                                            Name = sourceMethod.Name,
                                                            Ordinal = sourceMethod.Ordinal
                                                        };

                targetTypeDef.Methods.Add( targetMethod );
                targetMethod.GenericParameters.AddRangeClonedTranslated( sourceMethod.GenericParameters, targetModule );
                targetMethod.Parameters.AddRangeClonedTranslated( sourceMethod.Parameters, targetModule );
                targetMethod.ReturnParameter = sourceMethod.ReturnParameter.Clone(targetModule);

                // Recorded so that CopyMembers and CompleteMethodDef can find this method's facade
                // copy.
                newMethods.Add( sourceMethod, targetMethod );
            }

            foreach ( FieldDefDeclaration sourceField in sourceTypeDef.Fields )
            {
                // All enum fields are kept, visible or not, so a copied enum keeps its value field
                // and every literal; other types keep only externally visible fields, with
                // constant values translated.
                if ( sourceField.DeclaringType.IsEnum() || sourceField.IsExternallyVisible() )
                {
                    FieldDefDeclaration facadeMethod = new FieldDefDeclaration
                                                        {
                                                            Attributes = sourceField.Attributes,
                                                            Name = sourceField.Name,
                                                            FieldType = sourceField.FieldType.TranslateType( targetModule ),
                                                            LiteralValue = sourceField.LiteralValue?.Translate(targetModule),
                                                            Ordinal = sourceField.Ordinal
                                                        };

                    targetTypeDef.Fields.Add( facadeMethod );
                }
            }

            // A struct left with no fields, e.g. one whose fields are all private, gets a private
            // Int32 field named _dummy, so a value type is never written with an empty field list.
            if ( targetTypeDef.IsValueType() && targetTypeDef.Fields.Count == 0 )
            {
                FieldDefDeclaration dummyFieldDef = new FieldDefDeclaration
                                                        {
                                                            Attributes = System.Reflection.FieldAttributes.Private,
                                                            Name = "_dummy",
                                                            FieldType = targetTypeDef.Module.Cache.GetIntrinsic( IntrinsicType.Int32 )
                                                        };

                targetTypeDef.Fields.Add( dummyFieldDef );
            }

            // Visible properties and events are linked to their accessors by CopyMembers, which
            // relies on the methods added to newMethods above.
            foreach ( PropertyDeclaration sourceProperty in sourceTypeDef.Properties )
            {
                if ( sourceProperty.IsExternallyVisible() )
                {
                    PropertyDeclaration facadeProperty = new PropertyDeclaration
                                                            {
                                                                Attributes = sourceProperty.Attributes,
                                                                Name = sourceProperty.Name,
                                                                PropertyType = sourceProperty.PropertyType.TranslateType( targetModule ),
                                                                Ordinal = sourceProperty.Ordinal
                                                            };

                    targetTypeDef.Properties.Add( facadeProperty );
                    CopyMembers( sourceProperty, facadeProperty, newMethods );
                }
            }

            foreach ( EventDeclaration sourceEvent in sourceTypeDef.Events )
            {
                if ( sourceEvent.IsExternallyVisible() )
                {
                    EventDeclaration facadeEvent = new EventDeclaration
                                                        {
                                                            Attributes = sourceEvent.Attributes,
                                                            Name = sourceEvent.Name,
                                                            EventType = sourceEvent.EventType.TranslateType( targetModule ),
                                                            Ordinal = sourceEvent.Ordinal
                                                        };

                    targetTypeDef.Events.Add( facadeEvent );
                    CopyMembers( sourceEvent, facadeEvent, newMethods );
                }
            }
        }

        /// <summary>
        /// Translates each interface method this method implements into the facade module; it must
        /// run after every type is completed, since the interface may be a copied type.
        /// </summary>
        private static void CompleteMethodDef( MethodDefDeclaration sourceMethodDef, MethodDefDeclaration targetMethodDef )
        {
            foreach ( MethodImplementationDeclaration sourceImplementation in sourceMethodDef.InterfaceImplementations )
            {
                targetMethodDef.InterfaceImplementations.Add( sourceImplementation.ImplementedMethod.TranslateMethod( targetMethodDef.Module ) );
            }
        }

        /// <summary>
        /// Applies the same visibility rule as CompleteTypeDef, so each kept accessor of the same
        /// type is already in newMethods; an accessor missing from the map makes the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private static void CopyMembers( MethodGroupDeclaration source, MethodGroupDeclaration target, Dictionary<MethodDefDeclaration, MethodDefDeclaration> newMethods )
        {
            foreach ( MethodSemanticDeclaration sourceMember in source.Members )
            {
                if ( !sourceMember.Method.IsExternallyVisible() &&
                     !sourceMember.Method.InterfaceImplementations.Any( i => i.ImplementedMethod.DeclaringType.IsExternallyVisible() ) )
                {
                    continue;
                }

                MethodSemanticDeclaration targetMember = new MethodSemanticDeclaration( sourceMember.Semantic, newMethods[sourceMember.Method] );
                target.Members.Add( targetMember );
            }
        }

        /// <summary>
        /// Creates an empty assembly in facadeDomain whose manifest copies name, version, culture,
        /// hash algorithm and public key of targetAssembly. Only the target machine comes from the
        /// source image; the other image settings are fixed. Each call generates a new module GUID.
        /// </summary>
        private static AssemblyEnvelope PrepareFacadeAssembly( Domain facadeDomain, string facadeModuleLocation, AssemblyEnvelope targetAssembly )
        {
            ModuleDeclaration targetModule = targetAssembly.ManifestModule;

            ImageProperties imageProperties = new ImageProperties
                                                   {
                                                       Kind = PeKind.Pe32,
                                                       LinkerMajorVersion = 5,
                                                       LinkerMinorVersion = 0,
                                                       BaseAddress = 0x00400000,
                                                       SectionAlignment = 0x2000,
                                                       FileAlignment = 0x200,
                                                       OperatingSystemMajorVersion = 4,
                                                       OperatingSystemMinorVersion = 0,
                                                       Subsystem = 3,
                                                       SubsystemMajorVersion = 4,
                                                       SubsystemMinorVersion = 0,
                                                       StackReserve = 0x100000,
                                                       StackCommit = 0x1000,
                                                       HeapReserve = 0x100000,
                                                       HeapCommit = 0x1000,
                                                       TargetMachine = targetModule.ImageProperties.TargetMachine,
                                                       RuntimeMajorVersion = 2,
                                                       RuntimeMinorVersion = 5,
                                                       Attributes = ImageAttributes.ILOnly,
                                                       MetadataProperties = new MetadataProperties
                                                                                {
                                                                                    MajorVersion = 1,
                                                                                    MinorVersion = 1,
                                                                                    VersionString = "v4.0.30319"
                                                                                }
                                                   };

            ModuleDeclaration facadeModule = new ModuleDeclaration( facadeDomain, imageProperties );

            facadeModule.IsOriginal = true;
            facadeModule.ModuleGuid = Guid.NewGuid();
            facadeModule.Tables = new MetadataDeclarationTables();
            // Tables must be assigned first, because the module registers itself in them to
            // receive its own metadata token.
            facadeModule.SetMetadataToken( facadeModule.Tables.AddStronglyReferencedDeclaration( facadeModule ) );
            facadeModule.Name = targetModule.Name;
            facadeModule.FileName = facadeModuleLocation;
            facadeModule.Status = ModuleInitializationStatus.Initialized;

            AssemblyManifestDeclaration targetAssemblyManifest = targetAssembly.ManifestModule.AssemblyManifest;
            AssemblyManifestDeclaration facadeAssemblyManifest = new AssemblyManifestDeclaration();
            facadeAssemblyManifest.Name = targetAssemblyManifest.Name;
            // The PublicKey attribute is set unconditionally, and the full public key of the
            // source manifest is copied.
            facadeAssemblyManifest.Attributes = AssemblyAttributes.PublicKey;
            facadeAssemblyManifest.Version = targetAssemblyManifest.Version;
            facadeAssemblyManifest.Culture = targetAssemblyManifest.Culture;
            facadeAssemblyManifest.HashAlgorithm = targetAssemblyManifest.HashAlgorithm;
            facadeAssemblyManifest.SetPublicKey( targetAssemblyManifest.GetPublicKey() );

            facadeModule.AssemblyManifest = facadeAssemblyManifest;

            // Create the envelope.
            AssemblyEnvelope facadeAssembly = facadeDomain.CreateAssemblyEnvelope( facadeModule );

            // Create the <Module> type.
            TypeDefDeclaration moduleTypeDef = new TypeDefDeclaration
                                                {
                                                    Attributes = System.Reflection.TypeAttributes.AnsiClass,
                                                    Name = "<Module>",
                                                };

            // The <Module> type is added before BuildCore adds any copied type.
            facadeModule.Types.Add( moduleTypeDef );

            return facadeAssembly;
        }
    }
}
