/*
 * Gives read and write access to MSBuild projects already loaded in the global project collection,
 * found by full path and optionally by global properties. GetMsBuildProject does the lookup, and
 * every other method goes through it by way of ExecuteRead or ExecuteWrite. When no project
 * matches, a warning is traced and the caller's delegate is never invoked. The async methods do
 * their work synchronously and return an already completed ValueTask.
 */
using System.Collections.Immutable;
using System;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Linq;
using Microsoft.Build.Evaluation;
using System.Threading.Tasks;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [Immutable]
    internal class LegacyProjectAccessor : IProjectAccessor
    {
        private static LegacyProjectAccessor instance;
        /// <summary>
        /// Created on the first read of this property and reused afterwards.
        /// </summary>
        public static LegacyProjectAccessor Instance => instance ?? (instance = new LegacyProjectAccessor());

        private static Project GetMsBuildProject(MsBuildProjectInfo msBuildProjectInfo, ImmutableDictionary<string, string> configuration)
        {
            var proposedProjects = ProjectCollection.GlobalProjectCollection.GetLoadedProjects(msBuildProjectInfo.ProjectFullPath);
            // A path with no loaded project yields null, which callers treat as "skip the
            // delegate".
            if (proposedProjects.Count == 0)
            {
                TraceUtility.TraceWarning("Failed to retrieve MSBuild project for project '{0}': no project of this name", msBuildProjectInfo.ProjectName);
                return null;
            }

            if (configuration != null)
            {
                // A candidate matches when each configuration key is among its global properties
                // with an equal value, ignoring case. Extra properties are ignored. For example,
                // {Configuration=Debug} matches a project loaded with Configuration=DEBUG and
                // Platform=x64. An empty dictionary matches the first candidate.
                var project = proposedProjects.FirstOrDefault(proposed =>
                {
                    foreach (var property in configuration)
                    {
                        if (!proposed.GlobalProperties.TryGetValue(property.Key, out string proposedValue) ||
                            !string.Equals(proposedValue, property.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }

                    return true;
                });
                if (project == null)
                {
                    TraceUtility.TraceWarning("Failed to retrieve MSBuild project for project '{0}': cannot find the configuration", msBuildProjectInfo.ProjectName);
                }

                return project;
            }
            else
            {
                // Null configuration means no filtering: the first loaded project for the path is
                // used.
                return proposedProjects.First();
            }
        }
        public T ExecuteRead<T>(MsBuildProjectInfo msBuildProjectInfo, ImmutableDictionary<string, string> configuration, Func<Project, T> readFunction)
        {
            var project = GetMsBuildProject(msBuildProjectInfo, configuration);
            if (project == null)
            {
                // A missing project gives default(T), such as null or 0, so callers cannot tell
                // this apart from a read that returned that value.
                return default(T);
            }

            return readFunction(project);
        }

        public void ExecuteWrite(MsBuildProjectInfo msBuildProjectInfo, ImmutableDictionary<string, string> configuration, Action<Project> writeAction)
        {
            var project = GetMsBuildProject(msBuildProjectInfo, configuration);
            if (project == null)
            {
                // A missing project makes the write a silent no-op, apart from the traced warning.
                return;
            }

            writeAction(project);
        }

        public string GetEvaluatedPropertyValue(MsBuildProjectInfo msBuildProjectInfo, ImmutableDictionary<string, string> configuration, string propertyName)
        {
            return ExecuteRead(msBuildProjectInfo, configuration, p => p.GetPropertyValue(propertyName));
        }

        public ValueTask<T> ExecuteReadAsync<T>(MsBuildProjectInfo msBuildProjectInfo, ImmutableDictionary<string, string> configuration, Func<Project, T> readFunction)
        {
            // The read has already finished when this returns.
            return new ValueTask<T>(this.ExecuteRead(msBuildProjectInfo, configuration, readFunction));
        }

        public ValueTask ExecuteWriteAsync(MsBuildProjectInfo msBuildProjectInfo, ImmutableDictionary<string, string> configuration, Action<Project> writeAction)
        {
            this.ExecuteWrite(msBuildProjectInfo, configuration, writeAction);
            // The write has already run, so a completed ValueTask is returned.
            return default(ValueTask);
        }

        public ValueTask<string> GetEvaluatedPropertyValueAsync(MsBuildProjectInfo msBuildProjectInfo, ImmutableDictionary<string, string> configuration, string propertyName)
        {
            return new ValueTask<string>(this.GetEvaluatedPropertyValue(msBuildProjectInfo, configuration, propertyName));
        }
    }
}
