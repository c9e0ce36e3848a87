/*
 * Holds an immutable record of an assembly's name, optional file path and options, built only by
 * two factory methods: one reads the name from a file, the other takes a given name and leaves the
 * path null.
 */
using System.Reflection;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.CompiledImages;

[Immutable]
internal sealed class CompiledAssembly
{
    private CompiledAssembly(string name, string path, CompiledAssemblyOptions options)
    {
        Name = name;
        Path = path;
        Options = options;
    }

    public string Name { get; }

    public string Path { get; }

    public CompiledAssemblyOptions Options { get; }

    public static CompiledAssembly CreateFromPath(string path, CompiledAssemblyOptions options = CompiledAssemblyOptions.Gac)
    {
        var assemblyName = AssemblyName.GetAssemblyName(path);
        // The name is the full display name with the processor architecture appended, e.g. ending
        // in ", ProcessorArchitecture=MSIL".
        return new CompiledAssembly(
            $"{assemblyName.FullName}, ProcessorArchitecture={assemblyName.ProcessorArchitecture}",
            path, options);
    }

    public static CompiledAssembly CreateFromName(string name, CompiledAssemblyOptions options)
    {
        return new CompiledAssembly( name, null, options);
    }
}
