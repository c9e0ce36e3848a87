namespace PostSharp.Sdk.Extensibility.Configuration
{
    // The task type "PortableSerializer" of 100's ApplicationConfigurationData (the plug-in of the portable formatter's
    // build-time serializers), and the weaver's dependency on it.
    internal static partial class EngineTaskTypes
    {
        static partial void AddPortableSerializerTaskType( TaskTypeConfigurationCollection taskTypes )
        {
            taskTypes.Add( new TaskTypeConfiguration( "PortableSerializer", project => new Serialization.PortableSerializerPlugIn() ) );

            AddDependency( taskTypes, "AspectWeaver", new DependencyConfiguration( "PortableSerializer" ) );
        }
    }
}
