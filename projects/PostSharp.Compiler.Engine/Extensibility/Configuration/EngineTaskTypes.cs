/*
 * Builds the engine's application configuration in code, once per application domain, instead of
 * reading it from a file. The object initializer sets the plug-in directory property, the search
 * path and the built-in task types, each with a factory, an optional phase, dependencies and
 * exported services. The partial methods then add more task types and services to the same
 * collections. Last, Initialize records the file name and binds the children. Callers get the
 * cached result through GetApplicationConfiguration.
 */
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    /// <summary>
    /// The application configuration of the engine that this build runs: the task types of 100's
    /// <c>ApplicationConfigurationData</c> whose classes build (that file stays out until the weaver's tasks it names
    /// build; its entries are copied here with their phases, dependencies and services), its plug-in directory and
    /// search path.
    /// </summary>
    internal static partial class EngineTaskTypes
    {
        /// <summary>
        /// Null until the first call of GetApplicationConfiguration, then the one configuration
        /// that every later call returns.
        /// </summary>
        private static ApplicationConfiguration instance;

        public static ApplicationConfiguration GetApplicationConfiguration()
        {
            // The first call builds the configuration and stores it, and every later call returns
            // that same object. Any change a caller makes to it is therefore seen by all other
            // callers.
            return instance ?? ( instance = GetApplicationConfigurationImpl() );
        }

        private static ApplicationConfiguration GetApplicationConfigurationImpl()
        {
            // Dependencies name other task types by their type name. For example, AutoDetect
            // depends on AnnotationRepository and MulticastAttribute; MulticastAttribute also
            // depends on AnnotationRepository, which depends on ModuleAnnotationProvider and
            // IndexGenericInstances. Renaming an entry means updating every dependency that names
            // it. Compile's factory runs for each project and reads that project's
            // debugger-extensibility setting when the task is created. The search path has two
            // directory entries and one entry whose kind is File.
            ApplicationConfiguration configuration =
                new ApplicationConfiguration
                {
                    Properties =
                        new PropertyConfigurationCollection
                        {
                            new PropertyConfiguration( "PlugInDirectory", System.IO.Path.Combine( "{$RootDirectory}", "..", "PlugIns" ) )
                        },
                    SearchPath =
                        new SearchPathConfigurationCollection
                        {
                            new SearchPathConfiguration( "{$PlugInDirectory}" ),
                            new SearchPathConfiguration( "{$UserPlugInDirectory}" ),
                            new SearchPathConfiguration { Path = "{$ResolvedReferences}", PathKind = SearchPathKind.File },
                        },
                    TaskTypes =
                        new TaskTypeConfigurationCollection
                        {
                            new TaskTypeConfiguration(
                                "Compile",
                                project => new CompileTask { DebuggerExtensionsDisabled = DebuggerExtensibilityHelper.EvaluateDebuggerExtensibilityDisabled( project ) },
                                TaskPhase.Generate ),

                            new TaskTypeConfiguration( "MulticastAttribute", project => new MulticastAttributeTask(), TaskPhase.Analyze )
                            {
                                Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration( "AnnotationRepository" ) },
                                ExportedServices = new List<System.Type> { typeof(IMulticastAttributeService) }
                            },

                            new TaskTypeConfiguration( "AnnotationRepository", project => new AnnotationRepositoryTask(), TaskPhase.Analyze )
                            {
                                Dependencies =
                                    new DependencyConfigurationCollection
                                    {
                                        new DependencyConfiguration( "ModuleAnnotationProvider" ),
                                        new DependencyConfiguration( "IndexGenericInstances" )
                                    },
                                ExportedServices = new List<System.Type> { typeof(IAnnotationRepositoryService), typeof(PostSharp.Reflection.IAnnotationRepositoryReflectionService) }
                            },

                            new TaskTypeConfiguration( "AutoDetect", project => new AutoDetectTask(), TaskPhase.Analyze )
                            {
                                Dependencies =
                                    new DependencyConfigurationCollection
                                    {
                                        new DependencyConfiguration( "AnnotationRepository" ),
                                        new DependencyConfiguration( "MulticastAttribute" )
                                    }
                            },

                            new TaskTypeConfiguration( "ModuleAnnotationProvider", project => new ModuleAnnotationProvider() ),

                            new TaskTypeConfiguration( "IndexGenericInstances", project => new IndexGenericInstancesTask(), TaskPhase.Analyze )
                            {
                                ExportedServices = new List<System.Type> { typeof(IIndexGenericInstancesService) }
                            },

                            new TaskTypeConfiguration( "MethodUsageIndexService", project => new IndexMethodUsageServiceImpl() )
                            {
                                AutoInclude = true,
                                Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration( "IndexGenericInstances" ) },
                                ExportedServices = new List<System.Type> { typeof(IIndexMethodUsageService) }
                            },

                            new TaskTypeConfiguration( "TypeHierarchyAnalysis", project => new TypeHierarchyTask() )
                            {
                                AutoInclude = true,
                                ExportedServices = new List<System.Type> { typeof(ITypeHierarchyService) }
                            },

                            new TaskTypeConfiguration( "SyntaxService", project => new PostSharp.Sdk.CodeModel.Syntax.SyntaxServiceTask() )
                            {
                                AutoInclude = true,
                                ExportedServices = new List<System.Type> { typeof(PostSharp.Sdk.CodeModel.Syntax.ISyntaxService), typeof(PostSharp.Reflection.MethodBody.IMethodBodyService) }
                            },

                            new TaskTypeConfiguration( "ReflectionHelperService", project => new ReflectionHelperService() )
                            {
                                AutoInclude = true,
                                ExportedServices = new List<System.Type> { typeof(PostSharp.Reflection.IReflectionHelperService) }
                            },

                            // 100's declares the Roslyn resolver here; the built task loads it when it can (else no location resolves).
                            new TaskTypeConfiguration( "MessageLocationResolver", project => new SourceParser.MessageLocationResolverTask() )
                            {
                                AutoInclude = true,
                                ExportedServices = new List<System.Type> { typeof(PostSharp.Extensibility.IMessageLocationResolver) }
                            },

                            new TaskTypeConfiguration( "CountLinesOfCode", project => new Tasks.CountLinesOfCode.CountLinesOfCodeTask(), TaskPhase.Analyze ),

                            new TaskTypeConfiguration( "WriteWeavingSymbols", project => new WeavingSymbols.WriteWeavingSymbolsTask(), TaskPhase.Generate )
                            {
                                Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration( "CountLinesOfCode" ) },
                                ExportedServices = new List<System.Type> { typeof(IWeavingSymbolsService) }
                            },

                            new TaskTypeConfiguration( "ValidateAnnotations", project => new ValidateAnnotationsTask(), TaskPhase.Analyze )
                            {
                                Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration( "AnnotationRepository" ) }
                            },
                        }
                };

            // These calls run after the initializer so that the entries above already exist when a
            // partial method adds dependencies that name its own task type. If no part of the
            // class implements a partial method, the language removes its call, so the
            // configuration then keeps only the entries above.
            AddWeavingTaskTypes( configuration.TaskTypes );
            AddDebuggerExtensibilityTaskType( configuration.TaskTypes );
            AddPortableSerializerTaskType( configuration.TaskTypes );
            AddAspectSerializationTaskType( configuration.TaskTypes );
            AddRemoveTaskType( configuration.TaskTypes );
            // Services go into their own collection; task types go into TaskTypes.
            AddServices( configuration.Services );

            // Must run after every Add call. Initialize walks TaskTypes as it is at this moment to
            // bind each task type's Dependencies, so a task type added later would keep unbound
            // dependencies. The file name is the engine assembly in the application's base
            // directory, because there is no configuration file to point to.
            configuration.Initialize( System.IO.Path.Combine( ApplicationInfo.BaseDirectory, "PostSharp.Compiler.Engine.dll" ) );

            return configuration;
        }

        /// <summary>
        /// Adds the task types of the aspect weaver (written with the weaving layer, which joins the build as one).
        /// </summary>
        static partial void AddWeavingTaskTypes( TaskTypeConfigurationCollection taskTypes );

        // The task types of the weaving layer whose classes may stay out on their own, each in its file (they add the
        // dependencies that name them to the entries above).
        static partial void AddDebuggerExtensibilityTaskType( TaskTypeConfigurationCollection taskTypes );

        /// <summary>
        /// Like the declaration above, this adds one task type whose class may be left out on its
        /// own; without an implementation the call in GetApplicationConfigurationImpl disappears.
        /// </summary>
        static partial void AddPortableSerializerTaskType( TaskTypeConfigurationCollection taskTypes );

        /// <summary>
        /// Same shape as the other single-task-type adders: it receives the shared TaskTypes
        /// collection and may append to it or to the dependencies of entries already in it.
        /// </summary>
        static partial void AddAspectSerializationTaskType( TaskTypeConfigurationCollection taskTypes );

        /// <summary>
        /// Also receives the shared TaskTypes collection; it runs after the serializer adders and
        /// before the services are added.
        /// </summary>
        static partial void AddRemoveTaskType( TaskTypeConfigurationCollection taskTypes );

        /// <summary>
        /// Runs after all task-type adders and receives the Services collection. Whatever it adds
        /// is bound by Initialize, which is called after it.
        /// </summary>
        static partial void AddServices( ServiceConfigurationCollection services );
    }
}
