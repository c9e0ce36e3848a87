/*
 * Describes one compiled assembly as a name, an optional file path and option flags, all set once
 * at construction. Instances come only from two factories: one reads the identity from an assembly
 * file, the other takes a name as given.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.IO;

namespace PostSharp.HQ.CompiledImages
{
    [Immutable]
    internal sealed class CompiledAssembly
    {
        #region Properties


        public string Name { get; private set; }

        /// <summary>
        /// Gets or sets the file path.
        /// </summary>
        /// <value>The file path.</value>
        public string Path { get; private set; }

        /// <summary>
        /// Gets or sets the options.
        /// </summary>
        /// <value>
        /// The options.
        /// </value>
        public CompiledAssemblyOptions Options { get; private set; }

        #endregion

        private CompiledAssembly(string name, string path, CompiledAssemblyOptions options)
        {
            Name = name;
            Path = path;
            Options = options;
        }

        public static CompiledAssembly CreateFromPath(string path, CompiledAssemblyOptions options = CompiledAssemblyOptions.Gac)
        {
            // Reads the assembly's identity from its file and throws if the path is not a valid
            // assembly.
            var assemblyName = System.Reflection.AssemblyName.GetAssemblyName(path);
            return new CompiledAssembly(string.Format("{0}, ProcessorArchitecture={1}", assemblyName.FullName, assemblyName.ProcessorArchitecture), path, options);
        }

        public static CompiledAssembly CreateFromName(string name, CompiledAssemblyOptions options)
        {
            // Path stays null, so callers must not expect a file behind entries built this way.
            return new CompiledAssembly(name, null, options);
        }

    }
}
