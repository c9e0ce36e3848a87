/*
 * Registers the aspect-weaving task types and two project-level services through partial methods
 * of EngineTaskTypes. Each task type pairs a name with a factory lambda that builds a new task
 * object for a project, and most also give a phase and dependencies. Dependencies refer to other
 * task types only by their name strings, so renaming a task type means renaming every
 * DependencyConfiguration that names it. AddDependency lets later code append a dependency to a
 * task type that is already in the collection.
 */
using System.Collections.Generic;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    // The task types of the aspect weaver, as 100's ApplicationConfigurationData declares them. Left out: the required
    // dependency of "AspectInfrastructure" on "ImplementationBoundAttributes" (016's task reads an attribute type that
    // the runtime library lacks, and no weaving code asks for the task), and the task types of the other files of this
    // folder, which add their own dependencies.
    internal static partial class EngineTaskTypes
    {
        /// <summary>
        /// Only adds entries to the collection passed in; each factory runs later, once per project
        /// that asks for the task.
        /// </summary>
        static partial void AddWeavingTaskTypes( TaskTypeConfigurationCollection taskTypes )
        {
            // Both dependencies are placed after this task; TypeInitialization is passed true and
            // Globals false, so the two differ in that flag though they share a position.
            taskTypes.Add(
                new TaskTypeConfiguration( "AspectInfrastructure", project => new AspectInfrastructure.AspectInfrastructureTask(), TaskPhase.Transform )
                {
                    Dependencies =
                        new DependencyConfigurationCollection
                        {
                            new DependencyConfiguration( "AspectInfrastructure.TypeInitialization", true ) { Position = DependencyPosition.After },
                            new DependencyConfiguration( "Globals", false ) { Position = DependencyPosition.After }
                        }
                } );

            // The exported ITypeInitializationService is how other code reaches this task; its
            // four dependencies use the default flag and position.
            taskTypes.Add(
                new TaskTypeConfiguration( "AspectInfrastructure.TypeInitialization", project => new AspectInfrastructure.TypeInitializationTask(), TaskPhase.Transform )
                {
                    Dependencies =
                        new DependencyConfigurationCollection
                        {
                            new DependencyConfiguration( "TypeHierarchyAnalysis" ),
                            new DependencyConfiguration( "MethodUsageIndexService" ),
                            new DependencyConfiguration( "MulticastAttribute" ),
                            new DependencyConfiguration( "AnnotationRepository" )
                        },
                    ExportedServices = new List<System.Type> { typeof(AspectInfrastructure.ITypeInitializationService) }
                } );

            // Three of these dependencies name the plug-in task types registered at the end of
            // this method, so those names must stay in step with the registrations below.
            taskTypes.Add(
                new TaskTypeConfiguration( "AspectWeaver", project => new AspectWeaver.AspectWeaverTask(), TaskPhase.Transform )
                {
                    Dependencies =
                        new DependencyConfigurationCollection
                        {
                            new DependencyConfiguration( "CountLinesOfCode" ),
                            new DependencyConfiguration( "AnnotationRepository" ),
                            new DependencyConfiguration( "AspectInfrastructure", true ) { Position = DependencyPosition.After },
                            new DependencyConfiguration( "MethodUsageIndexService", true ),
                            new DependencyConfiguration( "PostSharp.Aspects.BuiltInAspectWeaverPlugIn", true ),
                            new DependencyConfiguration( "PostSharp.Aspects.FallbackAspectWeaverPlugIn1", true ),
                            new DependencyConfiguration( "PostSharp.Aspects.FallbackAspectWeaverPlugIn2", true ),
                            new DependencyConfiguration( "Globals", false ) { Position = DependencyPosition.After }
                        },
                    ExportedServices = new List<System.Type> { typeof(PostSharp.Aspects.IAspectRepositoryService) }
                } );

            // Only AnnotationRepository and AspectInfrastructure are named, with
            // AspectInfrastructure again placed after this task.
            taskTypes.Add(
                new TaskTypeConfiguration( "ModuleInitializer", project => new AspectWeaver.ModuleInitializerTask(), TaskPhase.Transform )
                {
                    Dependencies =
                        new DependencyConfigurationCollection
                        {
                            new DependencyConfiguration( "AnnotationRepository" ),
                            new DependencyConfiguration( "AspectInfrastructure", true ) { Position = DependencyPosition.After }
                        }
                } );

            // Unlike the tasks above it, which are in TaskPhase.Transform, this one is in
            // TaskPhase.Analyze.
            taskTypes.Add(
                new TaskTypeConfiguration( "AdviceAnalyzer", project => new AspectWeaver.AdviceAnalyzerTask(), TaskPhase.Analyze )
                {
                    Dependencies =
                        new DependencyConfigurationCollection
                        {
                            new DependencyConfiguration( "MethodUsageIndexService" ),
                            new DependencyConfiguration( "PostSharp.Aspects.BuiltInAspectWeaverPlugIn", true )
                        }
                } );

            // The plug-in task types give no phase and no dependencies; they are registered so
            // that AspectWeaver and AdviceAnalyzer can name them as dependencies.
            taskTypes.Add( new TaskTypeConfiguration( "PostSharp.Aspects.BuiltInAspectWeaverPlugIn", project => new AspectWeaver.BuiltInAspectWeaverPlugIn() ) );

            taskTypes.Add( new TaskTypeConfiguration( "PostSharp.Aspects.FallbackAspectWeaverPlugIn1", project => new AspectWeaver.FallbackAspectWeaverPlugIn1() ) );

            taskTypes.Add( new TaskTypeConfiguration( "PostSharp.Aspects.FallbackAspectWeaverPlugIn2", project => new AspectWeaver.FallbackAspectWeaverPlugIn2() ) );
        }

        /// <summary>
        /// Adds the services of 100's application configuration that are no task's (created when first asked for).
        /// </summary>
        static partial void AddServices( ServiceConfigurationCollection services )
        {
            // Each service factory receives the project; the wrapping strategy factory keeps it,
            // while the binder provider's lambda does not use it.
            services.Add( new ServiceConfiguration( project => new AspectWeaver.MethodBodyWrapping.MethodBodyWrappingStrategyFactory( project ) ) );
            services.Add( new ServiceConfiguration( project => new PostSharp.Sdk.Serialization.MetadataBasedSerializationBinderProvider() ) );
        }

        /// <summary>
        /// Adds a dependency to the task type of a name, when the configuration has it.
        /// </summary>
        private static void AddDependency( TaskTypeConfigurationCollection taskTypes, string taskTypeName, DependencyConfiguration dependency )
        {
            // Every task type whose name matches receives the same DependencyConfiguration object,
            // and if no name matches, the collection is left unchanged and nothing reports it.
            foreach ( TaskTypeConfiguration taskType in taskTypes )
            {
                if ( taskType.Name == taskTypeName )
                    taskType.Dependencies.Add( dependency );
            }
        }
    }
}
