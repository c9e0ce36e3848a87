/*
 * Registers the diagnostics weaver with the PostSharp SDK. Its one method returns a
 * ProjectConfiguration that names the plug-in, declares four task types with their factories,
 * phases and dependencies, and registers a "Logging" XML section type. The namespace constant is
 * shared with LoggingProfileTask, which reads the "Logging" elements under it. A separate factory
 * table maps the plug-in alias to a factory that builds the same DiagnosticsPlugIn as the first
 * task type.
 */
using System.Collections.Generic;
using PostSharp.Patterns.Diagnostics.Weaver.Logging;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Configuration;

namespace PostSharp.Patterns.Diagnostics.Weaver
{
    internal sealed class InstrumentationProjectConfiguration : IProjectConfigurationProvider
    {
		/// <summary>
		/// Used both to register the "Logging" section below and to look up those elements in
		/// LoggingProfileTask.ReadProfiles, so changing it changes both.
		/// </summary>
		public const string XmlNamespace = "clr-namespace:PostSharp.Patterns.Diagnostics;assembly:PostSharp.Patterns.Diagnostics";

		public ProjectConfiguration GetProjectConfiguration()
        {
            ProjectConfiguration configuration = new ProjectConfiguration
            {
                PlugInAlias = "PostSharp.Patterns.Diagnostics",

                TaskTypes = new TaskTypeConfigurationCollection
                {
                    new TaskTypeConfiguration( "PostSharp.Patterns.Diagnostics",
                        delegate { return new DiagnosticsPlugIn(); }
                        )
                    {
                        // Included without being asked for; its LoggingProfile dependency is
                        // marked After, so this task is ordered behind the task that collects
                        // logging profiles.
                        AutoInclude = true,
                        Dependencies =
                            new DependencyConfigurationCollection
                            {
                                new DependencyConfiguration( "AspectWeaver" ),
                                new DependencyConfiguration( "LoggingProfile" ) { Position = DependencyPosition.After }
                            }
                    },

                    new TaskTypeConfiguration( "ThreadingInstrumentation",  delegate { return new ThreadingInstrumentationTask(); } )
                    {
                        Phase = "Transform",
                        Dependencies =
                            new DependencyConfigurationCollection
                            {
                                new DependencyConfiguration( "AspectWeaver", false )
                            }
                    },

                    new TaskTypeConfiguration( LoggingProfileTask.TaskName,  delegate { return new LoggingProfileTask(); } )
                    {
                        // This task type takes its name from LoggingProfileTask.TaskName, so the
                        // "LoggingProfile" dependency string above must stay equal to that
                        // constant.
                        Phase = "Transform",
                        Dependencies =
                            new DependencyConfigurationCollection
                            {
                                new DependencyConfiguration( "AspectInfrastructure" )
                            }
                    },

                    new TaskTypeConfiguration( "AddCallerInfoTask", delegate { return new AddCallerInfoTask(); } )
                    {
                        // Auto-included like the plug-in task, and tied to
                        // ThreadingInstrumentation with the same false second argument that
                        // ThreadingInstrumentation uses for AspectWeaver.
                        Phase = "Transform",
                        AutoInclude = true,
                        Dependencies =
                            new DependencyConfigurationCollection
                            {
                                new DependencyConfiguration( "ThreadingInstrumentation", false )
                            }
                    }
                },

                SectionTypes = new SectionTypeConfigurationCollection
                {
                    new SectionTypeConfiguration( "Logging", XmlNamespace )
                },



            };


            // Set after the initializer; each call of this delegate creates a new
            // DiagnosticsPlugIn, matching the factory of the first task type.
            configuration.TaskFactories = new Dictionary<string, CreateTaskDelegate>() 
                                               { 
                                               { "PostSharp.Patterns.Diagnostics", delegate { return new DiagnosticsPlugIn(); } },
                                               };


			return configuration;
        }
    }
}
