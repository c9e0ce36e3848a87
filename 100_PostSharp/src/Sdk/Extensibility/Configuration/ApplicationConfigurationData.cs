/*
 * Builds the built-in application configuration in code instead of reading it from XML. It holds
 * the plug-in search paths, the named task types with their phases, dependencies and exported
 * service interfaces, two build platforms, and a set of delegate-created services.
 * GetApplicationConfiguration builds the object on its first call and keeps it in a static field,
 * and later calls return the cached instance. Each task type pairs a name with a factory delegate
 * that receives the project's expression evaluator, and dependencies refer to other task types by
 * that name. Renaming an entry therefore means updating every DependencyConfiguration that
 * mentions it.
 */
namespace PostSharp.Sdk.Extensibility.Configuration
{
    internal static class ApplicationConfigurationData
    {
        /// <summary>
        /// Null until the first GetApplicationConfiguration call. It is private and assigned only
        /// there, so once set it keeps the same configuration for the rest of the process.
        /// </summary>
        private static ApplicationConfiguration instance;

        /// <summary>
        /// Returns the shared configuration object rather than a copy. A caller that changes its
        /// collections changes what every other caller of this method sees from then on.
        /// </summary>
        public static ApplicationConfiguration GetApplicationConfiguration()
        {
            // The null-coalescing assignment runs GetApplicationConfigurationImpl only while the
            // field is still null. After that, the stored object is returned directly and the
            // table below is not rebuilt.
            return instance ?? ( instance = GetApplicationConfigurationImpl() );
        }

        /// <summary>
        /// Creates a new ApplicationConfiguration on every call; only GetApplicationConfiguration
        /// calls it, and it caches the result. PlugInDirectory is the PlugIns folder beside the
        /// root directory: for RootDirectory C:\tool\bin, the expression expands to
        /// C:\tool\bin\..\PlugIns, that is C:\tool\PlugIns. The search path lists
        /// {$PlugInDirectory} and then {$UserPlugInDirectory}, both built with the one-argument
        /// constructor. It ends with {$ResolvedReferences}, the only entry given
        /// SearchPathKind.File explicitly.
        /// </summary>
        private static ApplicationConfiguration GetApplicationConfigurationImpl()
        {
            // Task types fall into two groups: those given a TaskPhase of Analyze, Transform or
            // Generate, and those created without a phase argument. Dependencies form chains by
            // name. AutoDetect depends on AnnotationRepository, MulticastAttribute, XmlMulticast
            // and Globals. XmlMulticast depends on MulticastAttribute, which depends on
            // AnnotationRepository and IgnoredAssemblyService. AnnotationRepository depends on
            // ModuleAnnotationProvider and IndexGenericInstances, and Globals on
            // MethodUsageIndexService and IndexTypeDefMemberRefs. AutoInclude is set on
            // IgnoredAssemblyService, TypeHierarchyAnalysis, MethodUsageIndexService,
            // DebuggerExtensibility, IndexMemberTypes, SyntaxService, MessageLocationResolver and
            // ReflectionHelperService.
            ApplicationConfiguration instance =
                new ApplicationConfiguration
                {
                    Properties =
                        new PropertyConfigurationCollection
                        {
                            new PropertyConfiguration( "PlugInDirectory", @"{$RootDirectory}\..\PlugIns" )
                        },
                    SearchPath =
                        new SearchPathConfigurationCollection
                        {
                            new SearchPathConfiguration( "{$PlugInDirectory}" ),
                            new SearchPathConfiguration( "{$UserPlugInDirectory}" ),
                            new SearchPathConfiguration()
                                {
                                    Path = "{$ResolvedReferences}",
                                    PathKind = SearchPathKind.File,
                                },
                        },
                    TaskTypes =
                        new TaskTypeConfigurationCollection
                        {
                            new TaskTypeConfiguration(
                                "Compile",
                                ( project ) =>
                                {
                                    // The Compile factory evaluates the debugger-extensibility
                                    // switch for the given project every time it creates a task.
                                    // The DebuggerExtensibility entry calls the same helper, so
                                    // both tasks get one value for a project. No other CompileTask
                                    // property is set here. DefaultProjectData registers its own
                                    // Compile factory, which also fills in the output file,
                                    // intermediate directory, signing, optimization, debug-info
                                    // and determinism settings. Compile is a Generate-phase task,
                                    // and both Remove and MetadataEmitter list it as a dependency
                                    // with DependencyPosition.After.
                                    bool disabledExtensions = DebuggerExtensibilityHelper.EvaluateDebuggerExtensibilityDisabled( project );
                                    
                                    // A new CompileTask is returned on each call, so the flag
                                    // computed just above belongs only to the task made for that
                                    // project.
                                    return new PostSharp.Sdk.Extensibility.Tasks.CompileTask() { DebuggerExtensionsDisabled = disabledExtensions };
                                },
                                TaskPhase.Generate ),

                            new TaskTypeConfiguration(
                                "XmlMulticast",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.XmlMulticastAnnotationProviderTask()
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                                {
                                                    new DependencyConfiguration( "MulticastAttribute" )
                                                }
                                },

                            new TaskTypeConfiguration(
                                "MulticastAttribute",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.MulticastAttributeTask(),
                                TaskPhase.Analyze
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                                {
                                                    new DependencyConfiguration( "AnnotationRepository" ),
                                                    new DependencyConfiguration( "IgnoredAssemblyService" )
                                                },
                                    ExportedServices = new System.Collections.Generic.List<System.Type> { typeof(PostSharp.Sdk.Extensibility.Tasks.IMulticastAttributeService)}
                                },

                            new TaskTypeConfiguration(
                                "AnnotationRepository",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.AnnotationRepositoryTask(),
                                TaskPhase.Analyze
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                                {
                                                    new DependencyConfiguration( "ModuleAnnotationProvider" ),
                                                    new DependencyConfiguration( "IndexGenericInstances" )
                                                },
                                    ExportedServices = new System.Collections.Generic.List<System.Type>
                                        {
                                            typeof ( PostSharp.Sdk.Extensibility.Tasks.IAnnotationRepositoryService ),
                                            typeof ( PostSharp.Reflection.IAnnotationRepositoryReflectionService ),
                                        }
                                },

                            new TaskTypeConfiguration(
                                "AutoDetect",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.AutoDetectTask(),
                                TaskPhase.Analyze
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration( "AnnotationRepository" ),
                                                new DependencyConfiguration( "MulticastAttribute" ),
                                                new DependencyConfiguration( "XmlMulticast" ),
                                                new DependencyConfiguration( "Globals" ),
                                            }
                                },

                            new TaskTypeConfiguration(
                                "ModuleAnnotationProvider",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.ModuleAnnotationProvider()
                                ),

                            new TaskTypeConfiguration(
                                "IgnoredAssemblyService",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.IgnoredAssembliesService()
                                )
                                {
                                    AutoInclude = true,
                                    ExportedServices =
                                        new System.Collections.Generic.List<System.Type>
                                            {
                                                typeof(
                                                    PostSharp.Sdk.Extensibility.Tasks.
                                                        IIgnoredAssembliesService
                                                    )
                                            },
                                },

                            new TaskTypeConfiguration(
                                "TypeHierarchyAnalysis",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.TypeHierarchyTask()
                                )
                                {
                                    AutoInclude = true,
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration( "IgnoredAssemblyService" )
                                            },
                                    ExportedServices = new System.Collections.Generic.List<System.Type>
                                        {
                                            typeof (
                                                PostSharp.Sdk.Extensibility.Tasks.ITypeHierarchyService
                                                ),
                                            typeof (
                                                PostSharp.Reflection.ITypeHierarchyReflectionService
                                                ),
                                        },
                                },

                            new TaskTypeConfiguration(
                                "IndexGenericInstances",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.IndexGenericInstancesTask(),
                                TaskPhase.Analyze
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration( "IgnoredAssemblyService" )
                                            },
                                    ExportedServices = new System.Collections.Generic.List<System.Type>
                                        {
                                            typeof(
                                                PostSharp.Sdk.Extensibility.Tasks.IIndexGenericInstancesService
                                                ),
                                        },
                                },

                            new TaskTypeConfiguration(
                                "IndexTypeDefMemberRefs",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.IndexTypeDefMemberRefsTask(),
                                TaskPhase.Analyze
                                ),

                            new TaskTypeConfiguration(
                                "IndexUsages",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.IndexUsagesTask(),
                                TaskPhase.Analyze
                                ),

                            new TaskTypeConfiguration(
                                "MethodUsageIndexService",
                                ( project ) =>
                                    new PostSharp.Sdk.Extensibility.Tasks.IndexMethodUsageServiceImpl()
                                )
                                {
                                    AutoInclude = true,
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration( "IndexGenericInstances" )
                                            },
                                    ExportedServices = new System.Collections.Generic.List<System.Type>
                                        {
                                            typeof(
                                                PostSharp.Sdk.Extensibility.Tasks.IIndexMethodUsageService
                                                ),
                                        },
                                },

                            new TaskTypeConfiguration(
                                "Remove",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.RemoveTask(),
                                TaskPhase.Generate
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration( "Compile" )
                                                    {
                                                        // The After position is set on this dependency,
                                                        // while most dependencies in the table leave
                                                        // Position unset and keep the
                                                        // DependencyConfiguration default. Remove has
                                                        // Compile as its only dependency, and
                                                        // MetadataEmitter declares the same Compile-After
                                                        // dependency. Removing or changing this Position
                                                        // therefore changes how Remove is related to
                                                        // Compile, not just which tasks are required. Both
                                                        // Remove and MetadataEmitter are in the Generate
                                                        // phase.
                                                        Position = DependencyPosition.After
                                                    }
                                            }
                                },

                            new TaskTypeConfiguration(
                                "Globals",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.GlobalsTask(),
                                TaskPhase.Transform
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration( "MethodUsageIndexService" ),
                                                new DependencyConfiguration( "IndexTypeDefMemberRefs" )
                                            }
                                },

                            new TaskTypeConfiguration(
                                "ImplementationBoundAttributes",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.ImplementationBoundAttributesTask(),
                                TaskPhase.Analyze
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration( "AnnotationRepository" )
                                            }
                                },

                            new TaskTypeConfiguration(
                                "WriteWeavingSymbols",
                                ( project ) => new PostSharp.Sdk.WeavingSymbols.WriteWeavingSymbolsTask(),
                                TaskPhase.Generate
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration( "CountLinesOfCode" )
                                            },
                                    ExportedServices = new System.Collections.Generic.List<System.Type>
                                        {
                                            typeof ( PostSharp.Extensibility.IWeavingSymbolsService )
                                        },
                                },

                            new TaskTypeConfiguration(
                                "ValidateAnnotations",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.ValidateAnnotationsTask(),
                                TaskPhase.Analyze
                                )
                                {
                                    Dependencies = new DependencyConfigurationCollection() { new DependencyConfiguration("AnnotationRepository") }
                                },

                            new TaskTypeConfiguration(
                                "AspectInfrastructure",
                                ( project ) => new PostSharp.Sdk.AspectInfrastructure.AspectInfrastructureTask(),
                                TaskPhase.Transform
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration(
                                                    "AspectInfrastructure.TypeInitialization",
                                                    true
                                                    )
                                                    {
                                                        // Some dependencies pass an explicit true or false
                                                        // as the constructor's second argument, and others
                                                        // omit it. AspectInfrastructure uses both values,
                                                        // and adds After to TypeInitialization and Globals.
                                                        // The After links form a ring: AspectWeaver lists
                                                        // AspectInfrastructure After, and
                                                        // AspectInfrastructure lists TypeInitialization
                                                        // After. TypeInitialization lists
                                                        // DebuggerExtensibility After, and
                                                        // DebuggerExtensibility lists AspectWeaver with
                                                        // false. Editing one link changes the relations
                                                        // among all four task types, so they should be
                                                        // reviewed together. AspectWeaver also lists
                                                        // AspectWeaver.Serialization and Remove with After.
                                                        Position = DependencyPosition.After
                                                    },
                                                new DependencyConfiguration(
                                                    "ImplementationBoundAttributes",
                                                    true
                                                    ),
                                                new DependencyConfiguration( "Globals", false ) {Position = DependencyPosition.After},
                                            }
                                },

                            new TaskTypeConfiguration(
                                "AspectInfrastructure.TypeInitialization",
                                ( project ) => new PostSharp.Sdk.AspectInfrastructure.TypeInitializationTask(),
                                TaskPhase.Transform
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration( "TypeHierarchyAnalysis" ),
                                                new DependencyConfiguration(
                                                    "DebuggerExtensibility",
                                                    true
                                                    )
                                                    {
                                                        Position = DependencyPosition.After
                                                    },
                                                new DependencyConfiguration( "MethodUsageIndexService" ),
                                                new DependencyConfiguration( "MulticastAttribute" ),
                                                new DependencyConfiguration( "AnnotationRepository" ),
                                            },
                                    ExportedServices = new System.Collections.Generic.List<System.Type>
                                        {
                                            typeof(
                                                PostSharp.Sdk.AspectInfrastructure.ITypeInitializationService
                                                )
                                        },
                                },

                            new TaskTypeConfiguration(
                                "AspectWeaver",
                                ( project ) => new PostSharp.Sdk.AspectWeaver.AspectWeaverTask(),
                                TaskPhase.Transform
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration( "CountLinesOfCode" ),
                                                new DependencyConfiguration( "AnnotationRepository" ),
                                                new DependencyConfiguration( "AspectInfrastructure", true ) { Position = DependencyPosition.After },
                                                new DependencyConfiguration( "Remove", true )
                                                    {
                                                        Position = DependencyPosition.After
                                                    },
                                                new DependencyConfiguration( "AnnotationRepository", true ),
                                                new DependencyConfiguration( "MethodUsageIndexService", true ),
                                                new DependencyConfiguration(
                                                    "PostSharp.Aspects.BuiltInAspectWeaverPlugIn",
                                                    true
                                                    ),
                                                new DependencyConfiguration(
                                                    "PostSharp.Aspects.FallbackAspectWeaverPlugIn1",
                                                    true
                                                    ),
                                                new DependencyConfiguration(
                                                    "PostSharp.Aspects.FallbackAspectWeaverPlugIn2",
                                                    true
                                                    ),
                                                new DependencyConfiguration( "AspectWeaver.Serialization", true )
                                                    {
                                                        Position = DependencyPosition.After
                                                    },
                                                new DependencyConfiguration( "PortableSerializer" ),
                                                new DependencyConfiguration( "Globals", false ) { Position = DependencyPosition.After },
                                            },
                                    ExportedServices = new System.Collections.Generic.List<System.Type>
                                        {
                                            typeof( PostSharp.Aspects.IAspectRepositoryService )
                                        }
                                },

                            new TaskTypeConfiguration(
                                "ModuleInitializer",
                                ( project ) => new PostSharp.Sdk.AspectWeaver.ModuleInitializerTask(),
                                TaskPhase.Transform
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration( "AnnotationRepository" ),
                                                new DependencyConfiguration(
                                                    "AspectInfrastructure",
                                                    true
                                                    )
                                                    {
                                                        Position = DependencyPosition.After
                                                    },
                                            }
                                },

                            new TaskTypeConfiguration(
                                "AspectWeaver.Serialization",
                                ( project ) => new PostSharp.Sdk.AspectWeaver.AspectSerializationTask(),
                                TaskPhase.Transform
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration( "AspectInfrastructure" ),
                                                new DependencyConfiguration(
                                                    "AspectInfrastructure.TypeInitialization",
                                                    true
                                                    )
                                                    {
                                                        Position = DependencyPosition.After
                                                    },
                                                new DependencyConfiguration( "MetadataEmitter" ),
                                            }
                                },

                            new TaskTypeConfiguration(
                                "AdviceAnalyzer",
                                ( project ) => new PostSharp.Sdk.AspectWeaver.AdviceAnalyzerTask(),
                                TaskPhase.Analyze
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration( "MethodUsageIndexService" ),
                                                new DependencyConfiguration(
                                                    "PostSharp.Aspects.BuiltInAspectWeaverPlugIn",
                                                    true
                                                    ),
                                            }
                                },

                            new TaskTypeConfiguration(
                                "DebuggerExtensibility",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.DebuggerExtensibilityTask(){ DebuggerExtensionsDisabled = DebuggerExtensibilityHelper.EvaluateDebuggerExtensibilityDisabled(project) },
                                TaskPhase.Transform
                                )
                                {
                                    // AutoInclude is set on this Transform-phase task, which
                                    // exports IDebuggerExtensibilityService and depends on
                                    // AspectWeaver with an explicit false. Its factory sets
                                    // DebuggerExtensionsDisabled from the same helper the Compile
                                    // factory uses. The task is therefore created whether or not
                                    // extensions are disabled, and the outcome travels on the task
                                    // as that flag. TypeInitialization names this entry with
                                    // DependencyPosition.After.
                                    AutoInclude = true,
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                        {
                                            new DependencyConfiguration("AspectWeaver", false)
                                        },
                                        ExportedServices = new System.Collections.Generic.List<System.Type>
                                    {
                                        typeof(
                                            PostSharp.Sdk.Extensibility.Tasks.IDebuggerExtensibilityService
                                            )
                                    }
                                },

                            new TaskTypeConfiguration(
                                "CountLinesOfCode",
                                ( project ) =>
                                    new PostSharp.Sdk.Extensibility.Tasks.CountLinesOfCode.CountLinesOfCodeTask(),
                                TaskPhase.Analyze
                                ),

                            new TaskTypeConfiguration(
                                "PostSharp.Aspects.BuiltInAspectWeaverPlugIn",
                                ( project ) => new PostSharp.Sdk.AspectWeaver.BuiltInAspectWeaverPlugIn()
                                ),

                            new TaskTypeConfiguration(
                                "PostSharp.Aspects.FallbackAspectWeaverPlugIn1",
                                ( project ) => new PostSharp.Sdk.AspectWeaver.FallbackAspectWeaverPlugIn1()
                                ),

                            new TaskTypeConfiguration(
                                "PostSharp.Aspects.FallbackAspectWeaverPlugIn2",
                                ( project ) => new PostSharp.Sdk.AspectWeaver.FallbackAspectWeaverPlugIn2()
                                ),

                            new TaskTypeConfiguration(
                                "ArchitectureConstraint",
                                ( evaluator ) => {
                                    // The factory parameter is named evaluator here but plays the
                                    // same role as project in the other factories. Only the out
                                    // value of TryEvaluateBoolean is used, not its return value.
                                    // When {$ConstraintVerificationEnabled} evaluates to true,
                                    // result is true and the task is enabled; when result is
                                    // false, the task is created with Disabled set to true.
                                    evaluator.TryEvaluateBoolean("{$ConstraintVerificationEnabled}", out var result);
                                    // A task is returned in both cases, and the switch travels on
                                    // the object as Disabled. This differs from the factories in
                                    // DefaultProjectData, which return null when an evaluation
                                    // fails.
                                    return new PostSharp.Sdk.Architecture.ArchitectureConstraintTask() { Disabled = !result };
                                },
                                TaskPhase.Transform
                                )
                                {
                                    // Three dependencies pass false explicitly: AspectWeaver,
                                    // MulticastAttribute and AspectInfrastructure.
                                    // AspectInfrastructure is also marked
                                    // DependencyPosition.After. The remaining four name analysis
                                    // entries with default settings: MethodUsageIndexService,
                                    // AnnotationRepository, IndexGenericInstances and
                                    // TypeHierarchyAnalysis. Every one of these names has a
                                    // matching entry in this table, so renaming any of those
                                    // entries also means updating this list.
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration("AspectWeaver", false),
                                                new DependencyConfiguration("MethodUsageIndexService"),
                                                new DependencyConfiguration("AnnotationRepository"),
                                                new DependencyConfiguration("MulticastAttribute", false),
                                                new DependencyConfiguration("IndexGenericInstances"),
                                                new DependencyConfiguration("TypeHierarchyAnalysis"),
                                                new DependencyConfiguration("AspectInfrastructure", false) { Position = DependencyPosition.After},
                                            }
                                },

                            new TaskTypeConfiguration(
                                "IndexMemberTypes",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.MemberTypeIndexTask()
                                )
                                {
                                    AutoInclude = true,
                                    ExportedServices = new System.Collections.Generic.List<System.Type>
                                        {
                                            typeof(
                                                PostSharp.Sdk.Extensibility.Tasks.IIndexMemberTypesService
                                                )
                                        },
                                },

                            new TaskTypeConfiguration(
                                "SyntaxService",
                                ( project ) => new PostSharp.Sdk.CodeModel.Syntax.SyntaxServiceTask()
                                )
                                {
                                    AutoInclude = true,
                                    ExportedServices = new System.Collections.Generic.List<System.Type>
                                        {
                                            typeof(
                                                PostSharp.Sdk.CodeModel.Syntax.ISyntaxService
                                                ),
                                            typeof(
                                                PostSharp.Reflection.MethodBody.IMethodBodyService
                                                )
                                        },
                                },
                            new TaskTypeConfiguration(
                                "PortableSerializer",
                                ( project ) => new PostSharp.Sdk.Serialization.PortableSerializerPlugIn()
                                ),

                            new TaskTypeConfiguration(
                                "MetadataEmitter",
                                ( project ) => new PostSharp.Sdk.Extensibility.Tasks.MetadataEmitterTask(),
                                TaskPhase.Generate
                                )
                                {
                                    Dependencies =
                                        new DependencyConfigurationCollection
                                            {
                                                new DependencyConfiguration( "Compile" ) { Position = DependencyPosition.After }
                                            },
                                    ExportedServices = new System.Collections.Generic.List<System.Type>
                                        {
                                            typeof(
                                                PostSharp.Sdk.Extensibility.Tasks.IMetadataEmitterService
                                                )
                                        },
                                },

                            new TaskTypeConfiguration(
                                "MessageLocationResolver",
                                ( project ) => new PostSharp.Sdk.Extensibility.SourceParser.RoslynLocationResolverTask()
                                )
                                {
                                    AutoInclude = true,
                                    ExportedServices = new System.Collections.Generic.List<System.Type>
                                        {
                                            typeof(
                                                    PostSharp.Extensibility.IMessageLocationResolver
                                                    )
                                        },
                                },

                            new TaskTypeConfiguration(
                                "ReflectionHelperService",
                                ( project ) =>
                                    new PostSharp.Sdk.Extensibility.Tasks.ReflectionHelperService()
                                )
                                {
                                    AutoInclude = true,
                                    ExportedServices = new System.Collections.Generic.List<System.Type>
                                        {
                                            typeof(PostSharp.Reflection.IReflectionHelperService )
                                        },
                                },
                        },
                    Platforms =
                        new PlatformConfigurationCollection
                        {
                            new PlatformConfiguration( "net-2.0",
                                                       "PostSharp.Compiler.Hosting.DotNet.DotNetBuildEnvironment, PostSharp.Sdk, PublicKeyToken=b13fd38b8f9c99d7" )
                                {
                                    // Each platform pairs a name with the assembly-qualified name
                                    // of a build-environment type, given as a string. The compiler
                                    // cannot check that string, so a renamed type or assembly
                                    // breaks only when the name is looked up. Parameters carries
                                    // per-platform name/value settings as a
                                    // NameValuePairCollection.
                                    Parameters =
                                        new NameValuePairCollection
                                            {
                                                new NameValuePair()
                                                    {
                                                        // For net-2.0, the IlasmPath value is the
                                                        // {$IlasmPath} expression, in the same {$Name}
                                                        // syntax as the properties and search paths above.
                                                        // For mono-2.0 it is the literal ilasm2, so only the
                                                        // net-2.0 value depends on a property.
                                                        Name = "IlasmPath",
                                                        Value = "{$IlasmPath}"
                                                    }
                                            }
                                },
                            new PlatformConfiguration( "mono-2.0",
                                                       "PostSharp.Compiler.Hosting.Mono.MonoBuildEnvironment, PostSharp.Compiler.Hosting.Mono, PublicKeyToken=b13fd38b8f9c99d7" )
                                {
                                    Parameters =
                                        new NameValuePairCollection
                                            {
                                                new NameValuePair() {Name = "IlasmPath", Value = "ilasm2"}
                                            }
                                },
                        },
                    Services = new ServiceConfigurationCollection
                    {
                        new ServiceConfiguration((project) => new PostSharp.Sdk.AspectWeaver.MethodBodyWrapping.MethodBodyWrappingStrategyFactory(project)),
                        new ServiceConfiguration((project) => new PostSharp.Sdk.Serialization.MetadataBasedSerializationBinderProvider()),
                        new ServiceConfiguration((project) => new PostSharp.Sdk.MessageFormatter( project ) ),
                        new ServiceConfiguration((project) => new PostSharp.Sdk.Extensibility.Compatibility.CompatibilityLevelService( project ))
                    }
                };

            // Initialize is called once the object initializer has assigned Properties,
            // SearchPath, TaskTypes, Platforms and Services, so it receives the complete graph. It
            // is given the path of the engine DLL in ApplicationInfo.BaseDirectory rather than an
            // XML file, because this configuration is built in code. The Services entries all use
            // the delegate constructor, so none of them carries a TypeName or AssemblyFile.
            instance.Initialize(System.IO.Path.Combine(PostSharp.Sdk.ApplicationInfo.BaseDirectory, "PostSharp.Compiler.Engine.dll"));

            // This is the object GetApplicationConfiguration stores in the static field and hands
            // to every caller.
            return instance;
        }
    }
}
