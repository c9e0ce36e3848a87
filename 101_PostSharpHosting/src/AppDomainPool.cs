/*
 * Keeps idle AppDomains for reuse, grouped first by build id and then by an app-domain key, each
 * group a first-in first-out queue, with every public method serialized on one lock. A caller
 * takes a domain with GetAppDomain and hands it back with ReturnAppDomain. The first request or
 * return for a build id creates that build's map and registers the build-finished wait handle from
 * SolutionBuildHelper against it. GetSolutionBuildWaitHandles exposes those handles, and a
 * signaled handle passed to CleanUpSolutionAppDomains unloads that build's idle domains and
 * forgets the build.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PostSharp.Sdk.SolutionWideProcessing;

namespace PostSharp.Hosting
{
    /// <summary>
    /// Thread-safe class that manages all pools of app domains.
    /// </summary>
    internal class AppDomainPool
    {
        // Thread safety is done by holding a lock object.
        private readonly object lockObj = new object();

        /// <summary>
        /// Maps a build id to its app-domain keys and their queues of idle domains. A key is
        /// removed as soon as its queue empties, so every stored key holds at least one domain.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Queue<AppDomain>>> appDomainPoolsByBuildId =
            new Dictionary<string, Dictionary<string, Queue<AppDomain>>>();

        /// <summary>
        /// Reverse index from each build's finished wait handle to its build id. Entries are added
        /// and removed together with the map above, one per build.
        /// </summary>
        private readonly Dictionary<WaitHandle, string> buildIdByBuildFinishedWaitHandle =
            new Dictionary<WaitHandle, string>();

        /// <summary>
        /// Gets an AppDomain for the specified application context from the pool, or <c>null</c>
        /// if the pool holds none.
        /// </summary>
        public AppDomain GetAppDomain(string buildId, string appDomainKey)
        {
            lock (lockObj)
            {
                Dictionary<string, Queue<AppDomain>> appDomainPoolsForSolution;
                // An unknown build id is registered here even though nothing can be returned yet,
                // so its wait handle is tracked from the first request onward.
                if (appDomainPoolsByBuildId.TryGetValue(buildId, out appDomainPoolsForSolution))
                {
                    Queue<AppDomain> appDomainPoolBucket;

                    if (appDomainPoolsForSolution.TryGetValue(appDomainKey, out appDomainPoolBucket) &&
                        appDomainPoolBucket.Count > 0)
                    {
                        AppDomain appDomain = appDomainPoolBucket.Dequeue();

                        // Dropping the emptied queue keeps the rule that every stored key has a
                        // domain; a later ReturnAppDomain recreates the queue.
                        if (appDomainPoolBucket.Count == 0)
                        {
                            // This pool is empty, cleanup the references to the pool before returning the app domain
                            appDomainPoolsForSolution.Remove(appDomainKey);
                        }

                        return appDomain;
                    }
                }
                else
                {
                    CreateAppDomainPoolsForSolution(buildId);
                }

                return null;
            }
        }

        /// <summary>
        /// Adds the specified AppDomain to the pool for the application context key.
        /// </summary>
        public void ReturnAppDomain(string buildId, string appDomainKey, AppDomain appDomain)
        {
            lock (lockObj)
            {
                Dictionary<string, Queue<AppDomain>> appDomainPoolsForSolution;

                if (!appDomainPoolsByBuildId.TryGetValue(buildId, out appDomainPoolsForSolution))
                {
                    appDomainPoolsForSolution = CreateAppDomainPoolsForSolution(buildId);
                }

                // Get the list of app domains for this application context
                Queue<AppDomain> appDomainPoolBucket;
                if (!appDomainPoolsForSolution.TryGetValue(appDomainKey, out appDomainPoolBucket))
                {
                    appDomainPoolBucket = new Queue<AppDomain>();
                    appDomainPoolsForSolution.Add(appDomainKey, appDomainPoolBucket);
                }

                appDomainPoolBucket.Enqueue(appDomain);
            }
        }

        /// <summary>
        /// Callers must hold lockObj and must already have found buildId absent, because
        /// Dictionary.Add throws on a duplicate key.
        /// </summary>
        private Dictionary<string, Queue<AppDomain>> CreateAppDomainPoolsForSolution(string buildId)
        {
            Dictionary<string, Queue<AppDomain>> appDomainPoolsForSolution =
                new Dictionary<string, Queue<AppDomain>>();
            appDomainPoolsByBuildId.Add(buildId, appDomainPoolsForSolution);
            buildIdByBuildFinishedWaitHandle.Add(
                SolutionBuildHelper.GetSolutionBuildFinishedWaitHandle(buildId),
                buildId);
            return appDomainPoolsForSolution;
        }

        public void CleanUpSolutionAppDomains(WaitHandle solutionBuildWaitHandle)
        {
            lock (lockObj)
            {
                string buildId;
                Dictionary<string, Queue<AppDomain>> appDomainPoolsForSolution;
                // A handle that is not registered, for example one already cleaned up, is ignored
                // and not disposed.
                if (buildIdByBuildFinishedWaitHandle.TryGetValue(solutionBuildWaitHandle, out buildId) &&
                    appDomainPoolsByBuildId.TryGetValue(buildId, out appDomainPoolsForSolution))
                {
                    // Only the idle domains sitting in the queues are unloaded. A domain currently
                    // taken out by GetAppDomain is not in the pool.
                    foreach (Queue<AppDomain> appDomainPoolBucket in appDomainPoolsForSolution.Values)
                    {
                        while (appDomainPoolBucket.Count > 0)
                        {
                            AppDomain.Unload(appDomainPoolBucket.Dequeue());
                        }
                    }

                    appDomainPoolsByBuildId.Remove(buildId);

                    buildIdByBuildFinishedWaitHandle.Remove(solutionBuildWaitHandle);
                    solutionBuildWaitHandle.Dispose();
                }
            }
        }

        /// <summary>
        /// The first arrayOffset slots are left null for the caller's own handles. For example, an
        /// offset of 1 with two registered builds gives a length-3 array with the build handles at
        /// indexes 1 and 2.
        /// </summary>
        public WaitHandle[] GetSolutionBuildWaitHandles(int arrayOffset)
        {
            lock (lockObj)
            {
                WaitHandle[] res = new WaitHandle[buildIdByBuildFinishedWaitHandle.Count + arrayOffset];
                buildIdByBuildFinishedWaitHandle.Keys.CopyTo(res, arrayOffset);

                return res;
            }
        }
    }
}
