/*
 * Looks up which assemblies may define a type name by reading per-namespace index files from a
 * directory. A lookup splits the name into namespace and short name, lowercases the namespace (or
 * uses "__root__" when there is none), and loads "<namespace>.psmap" at most once per policy
 * instance. The parsed file, or null when it does not exist, is cached under a lock. Each index
 * file declares assembly aliases on "Let" lines and maps type names to those aliases on "TypeMap"
 * lines. The factory keeps one policy per directory, compared case-insensitively, so callers share
 * that cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel.Helpers;

namespace PostSharp.Sdk.CodeModel.Binding
{
    internal sealed class FileIndexTypeBindingPolicy : MarshalByRefObject, ITypeBindingPolicy
    {
        private readonly string directory;

        /// <summary>
        /// Holds one parsed index file; the file is read completely in the constructor and is not
        /// kept open afterwards.
        /// </summary>
        private class TypeIndexFile
        {
            private static readonly string[] letLineSeparator = { ":=" };
            private static readonly string[] typeMapLineSeparator = { "->" };

            public string Namespace { get; }
            /// <summary>
            /// Keys are the trimmed text left of "-&gt;" on each TypeMap line, looked up by
            /// FindAssemblies with the caller's full type name.
            /// </summary>
            private readonly MultiDictionary<string, IAssemblyName> types = new MultiDictionary<string, IAssemblyName>(256);

            public TypeIndexFile(string file)
            {
                // When loaded through GetTypeMapFile this is the lowercased namespace, since the
                // file name was built from it.
                this.Namespace = Path.GetFileNameWithoutExtension(file);
               
                // Aliases are local to this file; a later Let with the same alias replaces the
                // earlier one for the TypeMap lines that follow it.
                var aliases = new Dictionary<string, IAssemblyName>();

                using (StreamReader reader = new StreamReader(file))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Lines starting with neither prefix, such as blank lines, are skipped;
                        // the prefix match is case-sensitive.
                        if (line.StartsWith("Let ", StringComparison.Ordinal))
                        {
                            // For "Let core := SomeAssembly" the parts are "core " and "
                            // SomeAssembly", trimmed below; a second ":=" makes three parts and
                            // the line is rejected.
                            var parts = line.Substring("Let ".Length).Split(letLineSeparator, StringSplitOptions.None);
                            if (parts.Length != 2)
                            {
                                throw new AssertionFailedException(string.Format(CultureInfo.InvariantCulture,
                                    "Invalid file '{0}': invalid Let line: '{1}'.", file, line));
                            }

                            aliases[parts[0].Trim()] = AssemblyNameWrapper.GetWrapper(parts[1].Trim(), BindingContext.Default);
                        }
                        else if (line.StartsWith("TypeMap ", StringComparison.Ordinal))
                        {
                            var parts = line.Substring("TypeMap ".Length).Split(typeMapLineSeparator, StringSplitOptions.None);
                            if (parts.Length != 2)
                            {
                                throw new AssertionFailedException(string.Format(CultureInfo.InvariantCulture,
                                    "Invalid file '{0}': invalid TypeMap line: '{1}'.", file, line));
                            }

                            var assemblyAlias = parts[1].Trim();
                            IAssemblyName assemblyName;
                            // The file is read in one pass, so an alias must be declared on an
                            // earlier line than the TypeMap that uses it.
                            if (!aliases.TryGetValue(assemblyAlias, out assemblyName))
                            {
                                throw new AssertionFailedException(string.Format(CultureInfo.InvariantCulture,
                                    "Invalid file '{0}': invalid assembly alias '{1}'.", file, assemblyAlias));
                            }

                            this.types.Add(parts[0].Trim(), assemblyName);
                        }
                    }
                }
            }

            public IEnumerable<IAssemblyName> FindAssemblies(string typeName)
            {
                return this.types.GetByKey(typeName);
            }
        }

        /// <summary>
        /// Keyed by lowercased namespace; a null value records that no index file exists for it.
        /// </summary>
        private readonly Dictionary<string, TypeIndexFile> namespaceFileReaders = new Dictionary<string, TypeIndexFile>(StringComparer.OrdinalIgnoreCase);

        public FileIndexTypeBindingPolicy(string directory)
        {
            this.directory = directory;
        }

        private TypeIndexFile GetTypeMapFile(string typeName)
        {
            string @namespace;
            
            string name;
            TypeNameHelper.SplitNamespace( typeName, out @namespace, out name );
            // For "System.Collections.List" this gives "system.collections", so the file probed is
            // "system.collections.psmap".
            @namespace = @namespace?.ToLowerInvariant() ?? "__root__";

            TypeIndexFile file;
            // The lock is held while a file is parsed, so concurrent lookups wait rather than
            // parse the same file twice.
            lock (namespaceFileReaders)
            {
            if (!namespaceFileReaders.TryGetValue(@namespace, out file))
            {
                var fileName = Path.Combine(this.directory, @namespace + ".psmap");

                if (File.Exists(fileName))
                {
                    file = new TypeIndexFile(fileName);
                }
                else
                {
                    file = null;
                }

                // A missing file is cached as null, so the disk is probed only once per namespace.
                // This dictionary is guarded by a lock on itself.
                namespaceFileReaders[@namespace] = file;
            }
            }

            return file;
        }

        public IEnumerable<IAssemblyName> FindAssemblies(string typeName)
        {
            var file = this.GetTypeMapFile(typeName);

            if (file != null)
            {
                return file.FindAssemblies(typeName);
            }
            else
            {
                // Types whose namespace has no index file resolve to no assemblies rather than
                // null.
                return Enumerable.Empty<IAssemblyName>();
            }
        }


        public IEnumerable<AssemblyQualifiedTypeName> ResolveType(AssemblyQualifiedTypeName type, BindingContext targetBindingContext)
        {
            // The index file is loaded when this is called, but the projection runs only when the
            // result is enumerated; the type name is kept and only the assembly name's binding
            // context changes.
            return this.FindAssemblies(type.TypeName).Select(assemblyName => new AssemblyQualifiedTypeName(type.TypeName, assemblyName.SetBindingContext( targetBindingContext )));
        }

        public TypeBindingPolicyPriority Priority => TypeBindingPolicyPriority.FileIndex;

        public override string ToString()
        {
            return "{FileIndexTypeBindingPolicy Directory=" + this.directory + "}";
        }
        
    }

    internal sealed class FileIndexTypeBindingPolicyFactory : MarshalByRefObject
    {
        private readonly Dictionary<string, FileIndexTypeBindingPolicy> instances = new Dictionary<string, FileIndexTypeBindingPolicy>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Check and add happen inside one lock, so two callers asking for the same directory, in
        /// any letter case, get the same instance and share its cache.
        /// </summary>
        public FileIndexTypeBindingPolicy GetInstance(string directory)
        {
            lock (this.instances)
            {
                FileIndexTypeBindingPolicy value;
                if (this.instances.TryGetValue(directory, out value))
                {
                    return value;
                }

                value = new FileIndexTypeBindingPolicy(directory);
                this.instances.Add(directory, value);
                return value;
            }
        }
    }
}
