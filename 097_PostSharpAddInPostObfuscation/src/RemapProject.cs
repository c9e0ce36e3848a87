/*
 * Builds the PostSharp project configuration, which registers two tasks: a remapping task and a
 * compile task. Each is created by a factory delegate that reads its settings from project
 * properties. A factory returns null instead of a task when a property it needs does not evaluate.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Configuration;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.AddIn.PostObfuscation
{
    
    internal class RemapProject : IProjectConfigurationProvider
    {
        #region IProjectConfigurationProvider Members


        public ProjectConfiguration GetProjectConfiguration()
        {
            ProjectConfiguration projectConfiguration = new ProjectConfiguration();
            TaskTypeConfigurationCollection taskTypes = new TaskTypeConfigurationCollection();
            // The task type uses the same name as the first factory key below.
            taskTypes.Add(new TaskTypeConfiguration("PostObfuscationRemap", null, "Transform"));
            projectConfiguration.TaskTypes = taskTypes;
            projectConfiguration.TaskFactories = new System.Collections.Generic.Dictionary<string, CreateTaskDelegate>();
            projectConfiguration.TaskFactories.Add("PostObfuscationRemap", delegate(IExpressionEvaluator project)
                {
                    string dotfuscatorMapFiles = project.Evaluate("{$MapFiles}", true);
                    if (dotfuscatorMapFiles == null) return null;
                    string unobfuscatedSearchPath = project.Evaluate("{$UnobfuscatedSearchPath}", true);
                    if (unobfuscatedSearchPath == null) return null;
                    Obfuscator obfuscator;
                    // Other is passed as the default, and a failed enum evaluation yields no task.
                    if (!project.TryEvaluateEnum("{$Obfuscator}", Obfuscator.Other, out obfuscator)) return null;

                    
                    string obfuscatorType;
                    if (obfuscator == Obfuscator.Other)
                    {
                        obfuscatorType = project.Evaluate("{$ObfuscatorType}");
                    }
                    else
                    {
                        obfuscatorType = null;
                    }

                    return new RemapTask
                               {
                                   DotfuscatorMapFiles = dotfuscatorMapFiles,
                                   UnobfuscatedSearchPath = unobfuscatedSearchPath,
                                   Obfuscator = obfuscator,
                                   ObfuscatorType = obfuscatorType
                               };
                });

            // The compile task needs only the output path; without an Output property no compile
            // task is created.
            projectConfiguration.TaskFactories.Add("Compile", delegate(IExpressionEvaluator project)
                {
                    string output = project.Evaluate("{$Output}", true);

                    if (output == null) return null;

                    return new CompileTask {TargetFile = output};
                });

            
            return projectConfiguration;
        }

        #endregion
    }
}
