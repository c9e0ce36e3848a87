/*
 * Registers the aspect-serialization task for the transform phase and the metadata-emitter task,
 * which exports the emitter service, for the generate phase. It then makes the AspectWeaver entry
 * depend on the serialization task. That last step goes through AddDependency, so it only takes
 * effect if an AspectWeaver entry is already in the collection.
 */
namespace PostSharp.Sdk.Extensibility.Configuration
{
    // The task types "AspectWeaver.Serialization" (the aspects serialized at build time) and "MetadataEmitter" (whose
    // service it reads) of 100's ApplicationConfigurationData, and the weaver's dependency on the first.
    internal static partial class EngineTaskTypes
    {
        static partial void AddAspectSerializationTaskType( TaskTypeConfigurationCollection taskTypes )
        {
            // Names AspectInfrastructure and MetadataEmitter plainly, and names TypeInitialization
            // with the flag set and Position After.
            taskTypes.Add(
                new TaskTypeConfiguration( "AspectWeaver.Serialization", project => new AspectWeaver.AspectSerializationTask(), TaskPhase.Transform )
                {
                    Dependencies =
                        new DependencyConfigurationCollection
                        {
                            new DependencyConfiguration( "AspectInfrastructure" ),
                            new DependencyConfiguration( "AspectInfrastructure.TypeInitialization", true ) { Position = DependencyPosition.After },
                            new DependencyConfiguration( "MetadataEmitter" )
                        }
                } );

            taskTypes.Add(
                new TaskTypeConfiguration( "MetadataEmitter", project => new Tasks.MetadataEmitterTask(), TaskPhase.Generate )
                {
                    Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration( "Compile" ) { Position = DependencyPosition.After } },
                    ExportedServices = new System.Collections.Generic.List<System.Type> { typeof(Tasks.IMetadataEmitterService) }
                } );

            // The same dependency object is added to each entry named AspectWeaver.
            AddDependency( taskTypes, "AspectWeaver", new DependencyConfiguration( "AspectWeaver.Serialization", true ) { Position = DependencyPosition.After } );
        }
    }
}
