/*
 * Stores and reads cached method results in a backend. On a miss, Context.GetValue runs the value
 * provider under a per-thread context that gathers dependencies, stores the result with them, and
 * passes them up to any enclosing cached call. Auto-refresh keys are registered once, and the
 * backend's removal event then recomputes them on a pool task. GetItem waits for a running refresh
 * of the same key before reading. Invalidating an object dependency clears it in the backend and,
 * when a broker is configured, publishes it.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.API.Dependencies;
using PostSharp.Patterns.Caching.ConfigurationModel;
using PostSharp.Patterns.Caching.Helpers;

#endregion

namespace PostSharp.Patterns.Caching
{
    public static class CacheController
    {
        /// <summary>
        /// Provider and configuration per auto-refreshed key, first registration winning; read and
        /// written only while holding Context's subscription lock.
        /// </summary>
        private static readonly Dictionary<string, AutoRefreshInfo> autoRefreshInfos =
           new Dictionary<string, AutoRefreshInfo>();
        /// <summary>
        /// One lock object per key, created on first use and never removed, so GetItem and
        /// BeginAutoRefreshValue for the same key serialize on the same instance.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> autoRefreshTasksLocks =
           new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Slot holding the running refresh per key; a finished refresh sets it to null rather than
        /// removing it, so a null entry means idle.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task> autoRefreshTasks =
           new ConcurrentDictionary<string, Task>();

        private static object GetAutoRefreshTasksLock(string key)
        {
            return autoRefreshTasksLocks.GetOrAdd(
               key,
               k => new object());
        }


        /// <summary>
        /// Waits out an in-flight refresh so the caller reads the recomputed item rather than the
        /// gap left by its removal; AutoRefreshValue never takes this per-key lock, so waiting
        /// while holding it does not stall the task. A failed refresh makes Wait throw its
        /// AggregateException.
        /// </summary>
        internal static CacheItem GetItem(string key)
        {
            lock (GetAutoRefreshTasksLock(key))
            {
                if (autoRefreshTasks.TryGetValue(key, out var autoRefreshTask) && autoRefreshTask != null)
                {
                    autoRefreshTask.Wait();
                }
                return CacheConfiguration.Backend.GetItem(key);
            }
        }

        /// <summary>
        /// Builds the backend item with key, bucket and dependencies, and the backend policy from
        /// the configuration, then stores both.
        /// </summary>
        internal static void SetItem(
           string key,
           object value,
           ConfigurationModel.CacheItemConfiguration configuration,
           IList<CacheItemDependency> dependencies = null)
        {
            var cacheItemToStore = CacheHelper.CreateCacheItem(key, value, configuration.Bucket, dependencies);
            var cachePolicy = CacheHelper.CreateCacheItemPolicy(configuration);

            CacheConfiguration.Backend.SetItem(cacheItemToStore, cachePolicy);
        }



        /// <summary>
        /// Handler for the backend's CacheItemRemoved event, so it runs for every removed key;
        /// AutoRefreshValue ignores unregistered ones. A new removal of a key whose refresh is
        /// still running throws.
        /// </summary>
        private static void BeginAutoRefreshValue(CacheItemRemovedArguments args)
        {
            var key = args.CacheItem.Key;

            lock (GetAutoRefreshTasksLock(key))
            {
                if (autoRefreshTasks.TryGetValue(key, out var previousTask) && previousTask != null)
                {
                    throw new InvalidOperationException("Another auto-refresh has begun " +
                        "before the previous one ended.");
                }
                // The task moves the recomputation off the thread that raised the event, so that
                // thread's thread-static context is left untouched. It is started only after it is
                // stored, so its final write to the slot always comes after this one.
                var autoRefreshTask = new Task(() => Context.AutoRefreshValue(args));
                autoRefreshTasks[key] = autoRefreshTask;
                autoRefreshTask.Start(TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Builds the dependency the same way AddObjectDependency does, so the same object yields
        /// the same key.
        /// </summary>
        public static void InvalidateObjectDependency(object dependency)
        {
            InvalidateObjectDependency(new ObjectDependency(dependency));
        }

        public static void InvalidateObjectDependency(
           ObjectDependency dependency)
        {
            InvalidateObjectDependencyByKey(dependency.Key);
        }

        /// <summary>
        /// Local backend first, then the broker so other subscribers drop the same key; with no
        /// broker the invalidation stays local.
        /// </summary>
        public static void InvalidateObjectDependencyByKey(string dependencyKey)
        {
            CacheConfiguration.Backend.InvalidateObjectDependency(dependencyKey);

            if (CacheConfiguration.InvalidationBroker != null)
            {
                CacheConfiguration.InvalidationBroker.PublishInvalidatedObjectDependency(dependencyKey);
            }
        }

        public static class Context
        {
            private static readonly object autoRefreshSubscriptionLock = new object();
            /// <summary>
            /// Each thread has its own context; nested cached calls on one thread chain by saving
            /// and restoring it.
            /// </summary>
            [ThreadStatic]
            private static CacheItemContext currentContext;

            /// <summary>
            /// Never returns null: outside a computing cached call it throws.
            /// </summary>
            private static CacheItemContext TryGetCurrentContext()
            {
                if (currentContext == null)
                {
                    throw new InvalidOperationException("The usage of the CacheContext class requires a valid context." +
                        "The class should be used only within a call stack of a method annotated by the [CacheResult] attribute.");
                }
                return currentContext;
            }

            private static void BeginNewContext(string key)
            {
                currentContext = new CacheItemContext
                {
                    Key = key,
                    Dependencies = new List<CacheItemDependency>()
                };
            }

            /// <summary>
            /// On a miss the key is registered for auto-refresh before the provider runs; on a hit
            /// the stored dependencies flow to the caller's context instead.
            /// </summary>
            internal static object GetValue(
              string key,
              ConfigurationModel.CacheItemConfiguration configuration,
              Func<object> valueProvider)
            {
                var item = GetItem(key);

                if (item == null)
                {
                    SubscribeAutoRefresh(key, configuration, valueProvider);
                    return GetValueOnCacheMiss(key, configuration, valueProvider);
                }
                else
                {
                    return GetValueOnCacheHit(item);
                }
            }

            /// <summary>
            /// The handler is attached only when the dictionary goes from empty to its first entry,
            /// so one subscription serves all keys. AutoRefresh must have a value here, since
            /// .Value is read.
            /// </summary>
            private static void SubscribeAutoRefresh(
              string key,
              ConfigurationModel.CacheItemConfiguration configuration,
              Func<object> valueProvider)
            {
                lock (autoRefreshSubscriptionLock)
                {
                    // if we have AutoRefresh information for a key in the container, then the event is already subscribed.
                    if (configuration.AutoRefresh.Value && !autoRefreshInfos.ContainsKey(key))
                    {
                        if (autoRefreshInfos.Count <= 0)
                        {
                            CacheConfiguration.Backend.CacheItemRemoved += BeginAutoRefreshValue;
                        }
                        autoRefreshInfos[key] =
                          new AutoRefreshInfo { ValueProvider = valueProvider, Configuration = configuration };
                    }
                }
            }

            /// <summary>
            /// A null result is stored and returned as SpecialCacheValues.NullValue, so a cached
            /// null differs from a miss. Example: A misses and calls B; B records object X; B is
            /// stored with X, X is copied to A's context, and A is then stored with X too. If the
            /// provider throws, nothing is stored and the finally still restores the outer context.
            /// </summary>
            private static object GetValueOnCacheMiss(string key,
            ConfigurationModel.CacheItemConfiguration configuration,
              Func<object> valueProvider)
            {
                var previousContext = currentContext;
                BeginNewContext(key);

                try
                {
                    object value = valueProvider() ?? SpecialCacheValues.NullValue;
                    SetItem(key,
                       value, configuration, currentContext.Dependencies);

                    previousContext?.Dependencies.AddRange(currentContext.Dependencies);
                    return value;
                }
                finally
                {
                    currentContext = previousContext;
                }
            }

            /// <summary>
            /// A hit runs no provider, so the item's stored dependencies are copied to the
            /// enclosing context, keeping the outer item invalidated by them too.
            /// </summary>
            private static object GetValueOnCacheHit(CacheItem item)
            {
                currentContext?.Dependencies.AddRange(item.Dependencies);

                return item.Value;
            }

            /// <summary>
            /// Runs on the task started by BeginAutoRefreshValue; an unregistered key returns at
            /// once, yet the finally still clears its slot. If the key is back in the backend once
            /// the provider returns, it throws and stores nothing. The finally resets this pool
            /// thread's context and frees the slot, letting a later removal start a new refresh and
            /// GetItem stop waiting.
            /// </summary>
            internal static void AutoRefreshValue(object argsObject)
            {
                var args = (CacheItemRemovedArguments)argsObject;
                var key = args.CacheItem.Key;
                try
                {
                    AutoRefreshInfo autoRefreshInfo;
                    lock (autoRefreshSubscriptionLock)
                    {
                        if (!autoRefreshInfos.TryGetValue(key, out autoRefreshInfo))
                        {
                            return;
                        }
                    }

                    if (currentContext != null)
                    {
                        // This should never happen, because we use new task for AutoRefresh.
                        throw new InvalidOperationException("The auto-refresh cannot be called withing an existing context.");
                    }
                    BeginNewContext(key);

                    object value = autoRefreshInfo.ValueProvider();

                    if (CacheConfiguration.Backend.ContainsKey(key))
                    {
                        throw new InvalidOperationException("The key exists in the cache immediately after removing from the cache.");
                    }

                    SetItem(
                       key,
                       value,
                       autoRefreshInfo.Configuration, currentContext.Dependencies);
                }
                finally
                {
                    currentContext = null;
                    autoRefreshTasks[key] = null;
                }
            }

            /// <summary>
            /// Throws unless the calling thread is computing a cached value.
            /// </summary>
            public static void AddDependency(CacheItemDependency dependency)
            {
                TryGetCurrentContext().Dependencies.Add(dependency);
            }

            /// <summary>
            /// Adds an object-to-object dependency from the cached value (the current key) 
            /// to the current dependency object.
            /// </summary>
            public static void AddObjectDependency(object dependency)
            {
                AddDependency(new ObjectDependency(dependency));
            }

            public static void AddFileSystemDependency(string path)
            {
                AddDependency(new FileSystemDependency(path));
            }

            private class CacheItemContext
            {
                public string Key { get; set; }
                public List<CacheItemDependency> Dependencies { get; set; }
            }
        }

        /// <summary>
        /// Captured on the first miss of an auto-refresh key and reused for every later refresh of
        /// it.
        /// </summary>
        private class AutoRefreshInfo
        {
            public Func<object> ValueProvider { get; set; }
            public ConfigurationModel.CacheItemConfiguration Configuration { get; set; }
        }
    }

}
