/*
 * Holds the process-wide service provider and defers work until it is ready. Callers queue actions
 * with AddInitializeAction. SetServiceProviderInitialized marks the provider ready and runs the
 * queued actions in order, and any action added later runs at once. SetServiceProvider must be
 * called first, or the actions receive null.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.VisualStudio
{
    public static class GlobalServiceProvider
    {     
        static readonly List<Action<IServiceProvider>> initializeActions = new List<Action<IServiceProvider>>();

        public static IServiceProvider ServiceProvider { get; private set; }

        public static bool IsInitialized { get; private set; }

        public static void SetServiceProvider(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        public static void SetServiceProviderInitialized()
        {
            // The same lock guards the flag and the list, so no action can be queued after the
            // loop has passed and then never run.
            lock (initializeActions)
            {
                IsInitialized = true;

                foreach (Action<IServiceProvider> action in initializeActions)
                {
                    action(ServiceProvider);
                }
            }
        }

        public static void AddInitializeAction( Action<IServiceProvider> action )
        {
            lock (initializeActions)
            {
                if (IsInitialized)
                    action(ServiceProvider);
                else
                    initializeActions.Add(action);
            }
        }

    }
}
