/*
 * Builds this plug-in's project configuration, registering one task type that constructs a new
 * AddCallerInfoTask per project, runs in the Transform phase and depends on the
 * "AspectInfrastructure.TypeInitialization" task.
 */
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Patterns.Diagnostics.Weaver.Logging;
using PostSharp.Sdk.Extensibility.Configuration;

namespace PostSharp.Patterns.Common.Weaver
{
    internal sealed class CommonProjectConfiguration : IProjectConfigurationProvider
    {
        public ProjectConfiguration GetProjectConfiguration()
        {
            ProjectConfiguration projectConfiguration = new ProjectConfiguration { PlugInAlias = "PostSharp.Patterns.Common"};

            // The factory lambda ignores its project argument, so each project gets an identically
            // built task.
            TaskTypeConfigurationCollection taskTypes = new TaskTypeConfigurationCollection
            {
                new TaskTypeConfiguration(nameof(AddCallerInfoTask), ( project ) => new AddCallerInfoTask())
                {
                    Phase = "Transform",
                    AutoInclude = true,

                    Dependencies = new DependencyConfigurationCollection()
                    {
                        new DependencyConfiguration("AspectInfrastructure.TypeInitialization")
                    }
                },

            };



            // Without this assignment the returned configuration would carry no task types.
            projectConfiguration.TaskTypes = taskTypes;


            return projectConfiguration;
        }
    }

   
}
