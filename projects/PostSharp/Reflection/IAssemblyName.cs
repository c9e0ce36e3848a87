using System;

namespace PostSharp.Reflection
{
    /// <summary>
    /// The name of an assembly, as the runtime library and the weaver's code model both see it.
    /// </summary>
    public interface IAssemblyName
    {
        string Name { get; }

        string FullName { get; }

        Version Version { get; }

        string Culture { get; }

        byte[] GetPublicKey();

        byte[] GetPublicKeyToken();

        /// <summary>
        /// Gets the context in which the name is bound.
        /// </summary>
        BindingContext BindingContext { get; }

        /// <summary>
        /// Gets the processor architecture that the name requests.
        /// </summary>
        AssemblyProcessorArchitecture ProcessorArchitecture { get; }

        /// <summary>
        /// Gets a value indicating whether the name may bind to an assembly of another publisher (retargetable).
        /// </summary>
        bool IsRetargetable { get; }

        /// <summary>
        /// Gets a value indicating whether the name has a public key token.
        /// </summary>
        bool IsStronglyNamed { get; }
    }
}
