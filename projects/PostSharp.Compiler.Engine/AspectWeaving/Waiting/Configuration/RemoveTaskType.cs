namespace PostSharp.Sdk.Extensibility.Configuration
{
    // The task type "Remove" of 100's ApplicationConfigurationData (the declarations that the weaving marks for
    // removal, removed after the compile task), and the weaver's dependency on it.
    internal static partial class EngineTaskTypes
    {
        static partial void AddRemoveTaskType( TaskTypeConfigurationCollection taskTypes )
        {
            taskTypes.Add(
                new TaskTypeConfiguration( "Remove", project => new Tasks.RemoveTask(), TaskPhase.Generate )
                {
                    Dependencies =
                        new DependencyConfigurationCollection { new DependencyConfiguration( "Compile" ) { Position = DependencyPosition.After } }
                } );

            AddDependency( taskTypes, "AspectWeaver", new DependencyConfiguration( "Remove", true ) { Position = DependencyPosition.After } );
        }
    }
}
