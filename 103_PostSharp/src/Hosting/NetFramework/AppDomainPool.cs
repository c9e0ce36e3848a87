/*
 * Keeps reusable AppDomains per build id and per domain key, so a worker can take one back instead
 * of creating a fresh domain. GetAppDomain hands out a queued domain or null, and ReturnAppDomain
 * queues one. The first time a build id is seen, a wait handle for that build's end is registered.
 * CleanUpSolutionAppDomains later unloads every queued domain of the build whose handle it
 * receives, and GetSolutionBuildWaitHandles exposes those handles for waiting. All state sits in
 * two dictionaries guarded by one lock.
 */
namespace PostSharp.Hosting.NetFramework
{
    using System;
    using System.Collections.Generic;
    using System.Security.Policy;
    using System.Threading;
    using PostSharp.Sdk.SolutionWideProcessing;

    internal class AppDomainPool
    {
        /// <summary>
        /// Guards both dictionaries. Every public method holds it for its whole body, and
        /// CreateAppDomainPoolsForSolution relies on its callers holding it.
        /// </summary>
        private readonly object lockObj = new object();

        /// <summary>
        /// Maps a build id, then a domain key, to a FIFO queue of idle domains. GetAppDomain drops
        /// a key whose queue it has just emptied.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Queue<AppDomain>>> appDomainPoolsByBuildId =
            new Dictionary<string, Dictionary<string, Queue<AppDomain>>>();

        /// <summary>
        /// Reverse map from a build's finished handle to its id, so a handle signaled in a wait can
        /// be turned back into the build to clean.
        /// </summary>
        private readonly Dictionary<WaitHandle, string> buildIdByBuildFinishedWaitHandle =
            new Dictionary<WaitHandle, string>();

        public AppDomain GetAppDomain( string buildId, string appDomainKey )
        {
            lock (this.lockObj)
            {
                if ( this.appDomainPoolsByBuildId.TryGetValue( buildId, out var appDomainPoolsForSolution ) )
                {
                    if (appDomainPoolsForSolution.TryGetValue( appDomainKey, out var appDomainPool ) && appDomainPool.Count > 0)
                    {
                        var appDomain = appDomainPool.Dequeue();
                        if (appDomainPool.Count == 0)
                        {
                            appDomainPoolsForSolution.Remove(appDomainKey);
                        }

                        return appDomain;
                    }
                }
                else
                {
                    // An unknown build id is registered here, so its finished handle joins the
                    // wait list, even though nothing can be handed out yet and null is returned.
                    this.CreateAppDomainPoolsForSolution(buildId);
                }

                return null;
            }
        }

        public void ReturnAppDomain( string buildId, string appDomainKey, AppDomain appDomain)
        {
            lock (this.lockObj)
            {
                if (!this.appDomainPoolsByBuildId.TryGetValue(buildId, out var appDomainPoolsForSolution))
                {
                    // Returning a domain to a build not seen before registers that build, as
                    // GetAppDomain would.
                    appDomainPoolsForSolution = this.CreateAppDomainPoolsForSolution(buildId);
                }
                if (!appDomainPoolsForSolution.TryGetValue( appDomainKey, out var appDomainPool ))
                {
                    appDomainPool = new Queue<AppDomain>();
                    appDomainPoolsForSolution.Add(appDomainKey, appDomainPool);
                }
                appDomainPool.Enqueue(appDomain);
            }
        }

        private Dictionary<string, Queue<AppDomain>> CreateAppDomainPoolsForSolution(string buildId)
        {
            var appDomainPoolsForSolution = new Dictionary<string, Queue<AppDomain>>();
            // Dictionary.Add throws on a duplicate id, and both callers only get here after
            // TryGetValue found none.
            this.appDomainPoolsByBuildId.Add(buildId, appDomainPoolsForSolution);
            this.buildIdByBuildFinishedWaitHandle.Add(SolutionBuildHelper.GetSolutionBuildFinishedWaitHandle(buildId), buildId);
            return appDomainPoolsForSolution;
        }

        public void CleanUpSolutionAppDomains( WaitHandle solutionBuildWaitHandle)
        {
            lock (this.lockObj)
            {
                // A handle that is not in the map, or was already cleaned up, makes the call do
                // nothing.
                if (this.buildIdByBuildFinishedWaitHandle.TryGetValue(solutionBuildWaitHandle, out var buildId)
                    && this.appDomainPoolsByBuildId.TryGetValue(buildId, out var appDomainPoolsForSolution))
                {
                    foreach (var appDomainPool in appDomainPoolsForSolution.Values)
                    {
                        while (appDomainPool.Count > 0)
                        {
                            AppDomain.Unload( appDomainPool.Dequeue() );
                        }
                    }

                    this.appDomainPoolsByBuildId.Remove( buildId );
                    this.buildIdByBuildFinishedWaitHandle.Remove( solutionBuildWaitHandle );
                    // The handle is disposed only after it has left the map, so later
                    // GetSolutionBuildWaitHandles calls no longer return it.
                    solutionBuildWaitHandle.Dispose();
                }
            }
        }

        public WaitHandle[] GetSolutionBuildWaitHandles(int arrayOffset)
        {
            lock (this.lockObj)
            {
                // The first arrayOffset slots stay null for the caller to fill. For example,
                // offset 1 with two builds gives a length-3 array with the handles at indexes 1
                // and 2.
                var result = new WaitHandle[this.buildIdByBuildFinishedWaitHandle.Count + arrayOffset];
                this.buildIdByBuildFinishedWaitHandle.Keys.CopyTo( result, arrayOffset );
                return result;
            }
        }
    }
}
