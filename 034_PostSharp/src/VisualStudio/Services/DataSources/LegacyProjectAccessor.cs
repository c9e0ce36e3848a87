/*
 * Finds an MSBuild project that is already loaded in the global project collection for a given DTE
 * project, and runs the caller's read or write delegate on it. The lookup uses the project's full
 * path. A configuration can narrow it, in which case every given key/value pair must appear among
 * the candidate's global properties. If nothing matches, a warning is traced, reads return the
 * default of T and writes do nothing. The async variants run synchronously and wrap the outcome in
 * an already-completed ValueTask.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Build.Evaluation;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [Immutable]
    internal class LegacyProjectAccessor : IProjectAccessor
    {
        private static LegacyProjectAccessor instance;

        public static LegacyProjectAccessor Instance => instance ?? (instance = new LegacyProjectAccessor());
        
        private static Project GetMsBuildProject(EnvDTE.Project project, ImmutableDictionary<string, string> configuration)
        {
            string projectName = project.GetFullNameSafe();
            // Without a full name, no loaded project can be looked up, so the method stops here.
            if (projectName == null)
            {
                TraceUtility.TraceWarning("Failed to retrieve MSBuild project for DTE Project '{0}': cannot get the project full name", project.GetFullNameSafe() ?? "null");
                return null;
            }
            
            // Several evaluations of the same file can be loaded at once, one for each set of
            // global properties, so more than one project may come back.
            var projects = ProjectCollection.GlobalProjectCollection.GetLoadedProjects(projectName);

            if (projects.Count == 0)
            {
                TraceUtility.TraceWarning(
                    "Failed to retrieve MSBuild project for DTE Project '{0}': no project of this name",
                    project.GetFullNameSafe() ?? "null");
                return null;
            }

            if (configuration != null)
            {
                // Example: {Configuration=Debug} matches a candidate whose global Configuration is
                // "debug", because values are compared ignoring case. It rejects a candidate that
                // lacks the key. An empty configuration accepts the first candidate.
                Project matching = projects.FirstOrDefault(proposed =>
                {
                    foreach (var pair in configuration)
                    {
                        if (!proposed.GlobalProperties.TryGetValue(pair.Key, out string key) ||
                            !string.Equals(key, pair.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }

                    return true;
                });

                if (matching == null)
                {
                    TraceUtility.TraceWarning(
                        "Failed to retrieve MSBuild project for DTE Project '{0}': cannot find the configuration",
                        project.GetFullNameSafe() ?? "null");
                }
                
                // Null here makes ExecuteRead return default and ExecuteWrite skip the action.
                return matching;
            }
            else
            {
                // With no configuration given, whichever loaded evaluation comes first is used.
                return projects.First();
            }
        }
        
        public T ExecuteRead<T>(EnvDTE.Project project, ImmutableDictionary<string, string> configuration,
            Func<Project, T> readFunction)
        {
            // Reloading is not necessary here, as we explicitly iterate through all loaded projects. 
            
            Project msBuildProject = GetMsBuildProject(project, configuration);
            if (msBuildProject == null)
            {
                // For a reference T this is null, and for int it is 0. A caller cannot tell this
                // apart from a delegate that returned the same value.
                return default;
            }
            
            return readFunction(msBuildProject);
        }

        public void ExecuteWrite(EnvDTE.Project project, ImmutableDictionary<string, string> configuration, 
            System.Action<Project> writeAction)
        {
            Project msBuildProject = GetMsBuildProject(project, configuration);
            if (msBuildProject == null)
            {
                return;
            }

            writeAction(msBuildProject);
        }
        
        public string GetEvaluatedPropertyValue(EnvDTE.Project project, ImmutableDictionary<string, string> configuration,
            string propertyName)
        {
            // Returns null when no project is resolved. Otherwise it returns the evaluated
            // property value of the matched project.
            return this.ExecuteRead(project, configuration, p => p.GetPropertyValue( propertyName));
        }

        
        // Asynchronous variants simply call non-async methods.
        public ValueTask<T> ExecuteReadAsync<T>(EnvDTE.Project project, ImmutableDictionary<string, string> configuration, 
            Func<Project, T> readFunction) => new ValueTask<T>(this.ExecuteRead(project, configuration, readFunction));
        public ValueTask ExecuteWriteAsync(EnvDTE.Project project, ImmutableDictionary<string, string> configuration, 
            Action<Project> writeAction)
        {
            this.ExecuteWrite(project, configuration, writeAction);
            // A default ValueTask is already completed, so awaiting it finishes at once.
            return default;
        }
        public ValueTask<string> GetEvaluatedPropertyValueAsync(EnvDTE.Project project, ImmutableDictionary<string, string> configuration, string propertyName) => new ValueTask<string>(this.GetEvaluatedPropertyValue(project, configuration, propertyName));
    }
}
