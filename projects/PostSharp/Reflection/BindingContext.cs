namespace PostSharp
{
    /// <summary>
    /// The context in which an assembly name is bound: the same name can designate a reference assembly at build time
    /// and another assembly (the framework's implementation, a facade's target) at run time.
    /// </summary>
    public enum BindingContext
    {
        /// <summary>No context given.</summary>
        Default,

        /// <summary>The reference assemblies that the compiled program was built against.</summary>
        Reference,

        /// <summary>The assemblies that the program runs with.</summary>
        Runtime,

        /// <summary>Same as <see cref="Runtime"/>.</summary>
        RunTime = Runtime,

        /// <summary>The assemblies of the running (native) framework.</summary>
        Native,

        /// <summary>The assemblies given to the compiler.</summary>
        Compilation,

        /// <summary>A name inferred from a request whose context is unknown.</summary>
        Inferred,

        /// <summary>The assemblies that the runtime types of the weaver come from.</summary>
        RuntimeType,

        /// <summary>The assemblies of the Roslyn compiler.</summary>
        Roslyn,

        /// <summary>The assemblies loaded for reflection.</summary>
        Reflection,

        /// <summary>The assemblies of the .NET Framework.</summary>
        NetFramework,

        /// <summary>The assemblies of a managed (non-native) host.</summary>
        Managed,

        /// <summary>The global assembly cache.</summary>
        Fusion,

        /// <summary>An assembly file read from the file system.</summary>
        FileSystem,

        /// <summary>The assemblies of the build.</summary>
        Build
    }
}
