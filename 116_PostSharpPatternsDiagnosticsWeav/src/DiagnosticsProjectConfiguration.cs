/*
 * Builds the project configuration through which the weaver loads the diagnostics plug-in.
 * GetProjectConfiguration declares two task types: a diagnostics plug-in task, included
 * automatically, and a Logging task in the Transform phase. It also binds a Logging XML section
 * and registers a factory for the plug-in under its name.
 */
namespace PostSharp.Patterns.Diagnostics.Weaver
{
    using PostSharp.Patterns.Diagnostics.Weaver.Logging;
    using PostSharp.Sdk.Extensibility;
    using PostSharp.Sdk.Extensibility.Configuration;
    using System.Collections.Generic;

    internal sealed class DiagnosticsProjectConfiguration : IProjectConfigurationProvider
    {
        /// <summary>
        /// Namespace in clr-namespace form under which the Logging section is declared.
        /// </summary>
        public const string XmlNamespace = "clr-namespace:PostSharp.Patterns.Diagnostics;assembly:PostSharp.Patterns.Diagnostics";

        public ProjectConfiguration GetProjectConfiguration()
        {
            var project = new ProjectConfiguration { PlugInAlias = "PostSharp.Patterns.Diagnostics" };

            // The plug-in depends on AspectWeaver and on Logging, with the Logging dependency
            // marked After; Logging in turn depends on AspectInfrastructure.
            project.TaskTypes = new TaskTypeConfigurationCollection
            {
                new TaskTypeConfiguration( "PostSharp.Patterns.Diagnostics", p => new DiagnosticsPlugIn() ) { AutoInclude = true,
                    Dependencies = new DependencyConfigurationCollection
                    {
                        new DependencyConfiguration ("AspectWeaver"),
                        new DependencyConfiguration ("Logging") { Position = DependencyPosition.After }
                    }
                },

                new TaskTypeConfiguration("Logging", p => new LoggingTask()) { Phase = "Transform",
                    Dependencies = new DependencyConfigurationCollection
                    {
                        new DependencyConfiguration("AspectInfrastructure")
                    }
                }
            };

            project.SectionTypes = new SectionTypeConfigurationCollection
            {
                new SectionTypeConfiguration ("Logging", XmlNamespace),
            };            

            // The key matches the plug-in alias and task type name, and like that task type it
            // creates a new DiagnosticsPlugIn.
            project.TaskFactories = new Dictionary<string, CreateTaskDelegate>
            {
                { "PostSharp.Patterns.Diagnostics", p => new DiagnosticsPlugIn() }
            };

            return project;
        }
    }
}
