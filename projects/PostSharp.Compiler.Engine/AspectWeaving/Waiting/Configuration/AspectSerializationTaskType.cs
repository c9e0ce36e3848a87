namespace PostSharp.Sdk.Extensibility.Configuration
{
    // The task type "AspectWeaver.Serialization" of 100's ApplicationConfigurationData (the aspects serialized at build
    // time), and the weaver's dependency on it. Its dependency on "MetadataEmitter" is left out: 100's
    // MetadataEmitterTask waits for the code model's MetadataDeclarationKind, in no part.
    internal static partial class EngineTaskTypes
    {
        static partial void AddAspectSerializationTaskType( TaskTypeConfigurationCollection taskTypes )
        {
            taskTypes.Add(
                new TaskTypeConfiguration( "AspectWeaver.Serialization", project => new AspectWeaver.AspectSerializationTask(), TaskPhase.Transform )
                {
                    Dependencies =
                        new DependencyConfigurationCollection
                        {
                            new DependencyConfiguration( "AspectInfrastructure" ),
                            new DependencyConfiguration( "AspectInfrastructure.TypeInitialization", true ) { Position = DependencyPosition.After }
                        }
                } );

            AddDependency( taskTypes, "AspectWeaver", new DependencyConfiguration( "AspectWeaver.Serialization", true ) { Position = DependencyPosition.After } );
        }
    }
}
