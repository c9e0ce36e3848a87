/*
 * Holds the list of repository factories and the lookup that maps a directory to a VcsRepository.
 * Both are created lazily on first read and can be replaced through their setters. The default
 * lookup asks the factories in list order for a root directory, takes the first match and keeps
 * one repository instance per root.
 */
using System;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility.VersionControl.Git;
using PostSharp.Sdk.Extensibility.VersionControl.Tfvc;

namespace PostSharp.Sdk.Extensibility.VersionControl
{
    internal static class VcsRepositoryLookup
    {
        public static List<IVcsRepositoryFactory> Factories
        {
            get
            {
                if (factories == null)
                {
                    factories = new List<IVcsRepositoryFactory>();
                    factories.Add(new GitRepositoryFactory());
                    factories.Add(new TfvcRepositoryFactory());
                }
                return factories;
            }
            // Assigning null makes the next read rebuild the default Git-then-TFVC list.
            set => factories = value;
        }

        public static IVcsRepositoryLookup Impl
        {
            get
            {
                if (impl == null)
                {
                    impl = new DefaultImpl();
                }

                return impl;
            }
            // Assigning null makes the next read create a fresh default lookup with an empty root
            // cache.
            set => impl = value;
        }

        private sealed class DefaultImpl : IVcsRepositoryLookup
        {
            private readonly Dictionary<string, VcsRepository> repositories = new Dictionary<string, VcsRepository>(StringComparer.OrdinalIgnoreCase); // root directory -> repository

            public bool TryGetOrCreateRepository(string fileDirectory, out VcsRepository repository)
            {
                // The Factories property is read on every call, so a replaced list takes effect at
                // once.
                foreach (var factory in Factories)
                {
                    // The first factory that finds a root wins; by default Git is asked before
                    // TFVC.
                    if (factory.TryFindRootDirectory(fileDirectory, out var rootDirectory))
                    {
                        // Two directories under the same root, compared case-insensitively, get
                        // the same instance back.
                        if (repositories.TryGetValue(rootDirectory, out repository))
                            return true;

                        repository = factory.CreateRepository(rootDirectory);
                        repositories.Add(rootDirectory, repository);
                        return true;
                    }
                }

                // No factory recognised the directory.
                repository = null;
                return false;
            }
        }

        private static List<IVcsRepositoryFactory> factories;
        private static IVcsRepositoryLookup impl;

    }
}
