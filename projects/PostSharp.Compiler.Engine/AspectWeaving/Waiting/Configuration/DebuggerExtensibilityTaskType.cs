/*
 * Registers the debugger-extensibility task, built with its disabled flag evaluated from the
 * project. It exports IDebuggerExtensibilityService and depends on AspectWeaver with the flag
 * false. Then, through AddDependency, it attaches itself to any TypeInitialization entry already
 * present.
 */
using System.Collections.Generic;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    // The task type "DebuggerExtensibility" of 100's ApplicationConfigurationData (the service the weaver's
    // transformations tell about moved and wrapped method bodies), and the dependency on it.
    internal static partial class EngineTaskTypes
    {
        static partial void AddDebuggerExtensibilityTaskType( TaskTypeConfigurationCollection taskTypes )
        {
            taskTypes.Add(
                new TaskTypeConfiguration(
                    "DebuggerExtensibility",
                    project => new DebuggerExtensibilityTask { DebuggerExtensionsDisabled = DebuggerExtensibilityHelper.EvaluateDebuggerExtensibilityDisabled( project ) },
                    TaskPhase.Transform )
                {
                    // Marked AutoInclude, while its dependency on AspectWeaver passes false as the
                    // second argument.
                    AutoInclude = true,
                    Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration( "AspectWeaver", false ) },
                    ExportedServices = new List<System.Type> { typeof(IDebuggerExtensibilityService) }
                } );

            // Has no effect unless an AspectInfrastructure.TypeInitialization entry is already in
            // the collection.
            AddDependency(
                taskTypes,
                "AspectInfrastructure.TypeInitialization",
                new DependencyConfiguration( "DebuggerExtensibility", true ) { Position = DependencyPosition.After } );
        }
    }
}
