/*
 * Gives synchronous access to the MSBuild project behind a DTE project that runs on the common
 * project system. Each call finds the UnconfiguredProject through IVsBrowseObjectContext and takes
 * its suggested configured project. It then either runs a caller's callback on the evaluated
 * MSBuild project under the project lock service's read or write lock, or reads one evaluated
 * property through the common properties. The public methods block on these async helpers with
 * ConfigureAwait(false). Each helper first awaits SynchronizationContextRemover before it calls
 * into the project system.
 */
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Package.VS15.Utils;
using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Services.DataSources;
using EnvDTE;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Package.VS15.Services.DataSources
{
    [Export( typeof(IProjectAccessor) )]
    [Immutable]
    internal sealed class CpsProjectAccessor : IProjectAccessor
    {
        public bool SupportsDteProject( Project project )
        {
            return DteHelpers.IsCps( project );
        }

        /// <summary>
        /// The DTE project itself may implement IVsBrowseObjectContext. Otherwise its Object is
        /// tried. If neither does, or project is null, the result is null.
        /// </summary>
        private static UnconfiguredProject GetUnconfiguredProject( Project project )
        {
            var context = project as IVsBrowseObjectContext;
            if ( context == null && project != null )
            {
                context = project.Object as IVsBrowseObjectContext;
            }

            return context?.UnconfiguredProject;
        }

        /// <summary>
        /// The callback runs inside the lock, which the using block releases once the callback
        /// returns. Only the callback's result leaves the lock, so the MSBuild project object
        /// should not be kept for later use.
        /// </summary>
        private static async Task<T> AccessMsBuildProject<T>( Project project, Func<Microsoft.Build.Evaluation.Project, T> function, bool writeAccess )
        {
            await new SynchronizationContextRemover();

            var unconfiguredProject = GetUnconfiguredProject( project );

            // Only the suggested configuration is used, so the callback and property reads see one
            // configuration's evaluation rather than all of them.
            ConfiguredProject configuredProject = await unconfiguredProject.GetSuggestedConfiguredProjectAsync();
            var projectLockService = configuredProject.Services.ProjectService.Services.ProjectLockService;

            // A write lock is taken only when the caller will change the project. Reads share the
            // cheaper read lock.
            if ( writeAccess )
            {
                using ( var access = await projectLockService.WriteLockAsync() )
                {
                    var msBuildProject = await access.GetProjectAsync( configuredProject );
                    return function( msBuildProject );
                }
            }
            else
            {
                using ( var access = await projectLockService.ReadLockAsync() )
                {
                    var msBuildProject = await access.GetProjectAsync( configuredProject );
                    return function( msBuildProject );
                }
            }
        }

        /// <summary>
        /// The callback receives a Microsoft.Build.Evaluation.Project typed as object. Passing a
        /// Func&lt;object, T&gt; where Func&lt;Project, T&gt; is expected works through delegate
        /// parameter contravariance.
        /// </summary>
        public T ExecuteRead<T>( Project project, Func<object, T> readFunction )
        {
            return AccessMsBuildProject( project, readFunction, writeAccess: false )
                .ConfigureAwait( false )
                .GetAwaiter()
                .GetResult();
        }

        public void ExecuteWrite( Project project, Action<object> writeAction )
        {
            // The action is wrapped in a function that returns true because AccessMsBuildProject
            // always needs a result type. The true is discarded.
            AccessMsBuildProject( project, msBuildProject =>
                {
                    writeAction( msBuildProject );
                    return true;
                }, writeAccess: true )
                .ConfigureAwait( false )
                .GetAwaiter()
                .GetResult();
        }

        public T ExecuteWrite<T>( Project project, Func<object, T> writeFunction )
        {
            return AccessMsBuildProject( project, writeFunction, writeAccess: true )
                .ConfigureAwait( false )
                .GetAwaiter()
                .GetResult();
        }

        /// <summary>
        /// The value comes from the project-level common properties after MSBuild evaluation, so
        /// imports and conditions are already applied.
        /// </summary>
        private static async Task<string> GetEvaluatedPropertyValueAsync( Project project, string propertyName )
        {
            await new SynchronizationContextRemover();

            var unconfiguredProject = GetUnconfiguredProject( project );

            ConfiguredProject configuredProject = await unconfiguredProject.GetSuggestedConfiguredProjectAsync();
            var commonProperties = configuredProject.Services.ProjectPropertiesProvider.GetCommonProperties();
            return await commonProperties.GetEvaluatedPropertyValueAsync( propertyName );
        }

        public string GetEvaluatedPropertyValue( Project project, string propertyName )
        {
            return GetEvaluatedPropertyValueAsync( project, propertyName )
                .ConfigureAwait( false )
                .GetAwaiter()
                .GetResult();
        }
    }
}
