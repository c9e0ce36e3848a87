using System;
using PostSharp.Extensibility;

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
    }
}
