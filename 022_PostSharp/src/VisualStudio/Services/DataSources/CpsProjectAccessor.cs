/*
 * Reads and writes MSBuild projects through the Visual Studio project system for a given project
 * and configuration. Each public method awaits a SynchronizationContextRemover, then resolves a
 * configured project with GetConfiguredProjectAsync. If that fails, the method returns null or
 * default, or does nothing. Reads run the caller's delegate under a project read lock. Writes run
 * under a write lock after the project file is checked out. The lock is released in a finally
 * block, and an invalid project file gives the default result instead of an exception.
 */
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Package.Utils;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [Immutable]
    internal sealed class CpsProjectAccessor : IProjectAccessor
    {
        private static CpsProjectAccessor instance;
        /// <summary>
        /// Created on first access and then shared by all callers.
        /// </summary>
        public static CpsProjectAccessor Instance => instance ?? (instance = new CpsProjectAccessor());

        /// <summary>
        /// Returns null, after tracing a warning, when either the unconfigured or the configured
        /// project can't be obtained, including when a CPS object has already been disposed.
        /// </summary>
        private static async ValueTask<ConfiguredProject> GetConfiguredProjectAsync(MsBuildProjectInfo msBuildProjectInfo, ImmutableDictionary<string, string> configuration)
        {
            // Filled only by a caught ObjectDisposedException, so warnings otherwise add nothing
            // after the project name.
            string errorMessage = "";

            UnconfiguredProject? unconfiguredProject = null;
            try
            {
                unconfiguredProject = msBuildProjectInfo.ProjectCpsContext.UnconfiguredProject;
            }
            catch(ObjectDisposedException ex)
            {
                errorMessage = ex.ToString();
            }

            if (unconfiguredProject == null)
            {
                TraceUtility.TraceWarning($"Failed to retrieve unconfigured CPS project for project '{msBuildProjectInfo.ProjectName}'. {errorMessage}");
                return null;
            }

            ConfiguredProject? configuredProject = null;
            try
            {
                if (configuration != null)
                {
                    // Every requested key must exist in the proposed dimensions with a
                    // case-insensitively equal value, and extra dimensions are ignored. Example:
                    // {Configuration=debug} matches {Configuration=Debug, Platform=AnyCPU}. An
                    // empty configuration matches any project.
                    bool ConfigurationFilter(IImmutableDictionary<string, string> proposed)
                    {
                        foreach (var item in configuration)
                        {
                            if (!proposed.TryGetValue(item.Key, out var proposedValue)
                                || !string.Equals(proposedValue, item.Value, StringComparison.OrdinalIgnoreCase))
                            {
                                return false;
                            }
                        }

                        return true;
                    }

                    // Only configurations already loaded are searched, so a matching but unloaded
                    // configuration yields null here.
                    configuredProject = unconfiguredProject.LoadedConfiguredProjects.FirstOrDefault(p => ConfigurationFilter(p.ProjectConfiguration.Dimensions));
                }
                else
                {
                    // With no configuration given, the project's suggested configuration is used
                    // instead.
                    configuredProject = await unconfiguredProject.GetSuggestedConfiguredProjectAsync();
                }
            }
            catch (ObjectDisposedException ex)
            {
                errorMessage = ex.ToString();
            }

            if (configuredProject == null)
            {
                TraceUtility.TraceWarning($"Failed to retrieve configured CPS project for project '{msBuildProjectInfo.ProjectName}'. Configuration: {(configuration == null ? "<suggested>" : string.Join("; ", configuration.Select(kv => $"'{kv.Key}'='{kv.Value}'")))} {errorMessage}");
                return null;
            }

            return configuredProject;
        }

        public async ValueTask<string?> GetEvaluatedPropertyValueAsync(MsBuildProjectInfo msBuildProjectInfo, ImmutableDictionary<string, string> configuration, string propertyName)
        {
            await new SynchronizationContextRemover();

            var configuredProject = await GetConfiguredProjectAsync(msBuildProjectInfo, configuration);

            if (configuredProject == null)
            {
                return null;
            }

            // The value is read from the configured project's common properties, so it is
            // evaluated for that specific configuration.
            return await configuredProject.Services.ProjectPropertiesProvider.GetCommonProperties()
                                          .GetEvaluatedPropertyValueAsync(propertyName);
        }

        public async ValueTask<T> ExecuteReadAsync<T>(MsBuildProjectInfo msBuildProjectInfo, ImmutableDictionary<string, string> configuration, Func<Microsoft.Build.Evaluation.Project, T> readFunction)
        {
            await new SynchronizationContextRemover();

            var configuredProject = await GetConfiguredProjectAsync(msBuildProjectInfo, configuration);

            if (configuredProject == null)
            {
                return default(T);
            }

            // The MSBuild Project is guarded only while this lock is held, so readFunction's
            // result should not depend on keeping the Project after the call.
            using var access = await configuredProject.Services.ProjectService.Services.ProjectLockService.ReadLockAsync();
            try
            {
                var project = await access.GetProjectAsync(configuredProject);
                return readFunction(project);
            }
            catch (Microsoft.Build.Exceptions.InvalidProjectFileException)
            {
                // An unloadable project file gives default(T), which callers cannot tell apart
                // from a missing project.
                return default(T);
            }
            finally
            {
                // Errors while releasing are swallowed so they neither replace the returned value
                // nor hide an exception from the try block.
                try
                {
                    // ReSharper disable once DisposeOnUsingVariable
                    await access.ReleaseAsync();
                }
                catch
                {
                    // Ignore exceptions during disposal
                }
            }
        }

        public async ValueTask ExecuteWriteAsync(MsBuildProjectInfo msBuildProjectInfo, ImmutableDictionary<string, string> configuration, Action<Microsoft.Build.Evaluation.Project> writeAction)
        {
            await new SynchronizationContextRemover();

            var configuredProject = await GetConfiguredProjectAsync(msBuildProjectInfo, configuration);

            if (configuredProject == null)
            {
                return;
            }

            // A write lock is taken because writeAction may modify the evaluated project.
            using var access = await configuredProject.Services.ProjectService.Services.ProjectLockService.WriteLockAsync();
            try
            {
                // The project file is checked out before the project is fetched and handed to
                // writeAction for modification.
                await access.CheckoutAsync(configuredProject.UnconfiguredProject.FullPath);
                var project = await access.GetProjectAsync(configuredProject);
                writeAction(project);
            }
            catch (Microsoft.Build.Exceptions.InvalidProjectFileException)
            {
                // Don't cause an exception.
            }
            finally
            {
                // As in ExecuteReadAsync, release failures are ignored so they don't surface to
                // the caller.
                try
                {
                    // ReSharper disable once DisposeOnUsingVariable
                    await access.ReleaseAsync();
                }
                catch
                {
                    // Ignore exceptions during disposal
                }
            }
        }
    }
}
