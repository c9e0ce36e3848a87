using System.Runtime.Versioning;
using PostSharp.Extensibility;
using PostSharp.Platform;

namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// Internal system service that reads assembly identities. Callers that omit both optional
    /// arguments get the default BindingContext and a null target framework, which the method
    /// documentation ties to .NET Framework assemblies.
    /// </summary>
    internal interface IAssemblyIdentityReader : ISystemService
    {
        /// <summary>
        ///     Gets the <see cref="IAssemblyIdentity"/> that relates to a physical assembly file.
        /// </summary>
        /// <param name="fileName">Path of the assembly file whose identity is requested.</param>
        /// <param name="bindingContext">Context in which binding occurs.</param>
        /// <param name="targetFramework">
        ///     Name of the .NET Core target framework to be used when reading the assembly identity.
        ///     Null if the identity of a .NET Framework assembly is read.
        /// </param>
        /// <returns>The identity of the assembly given the binding context.</returns>
        IAssemblyIdentity GetAssemblyBindingIdentity(string fileName,
            BindingContext bindingContext = default(BindingContext),
            FrameworkName targetFramework = null);
    }
}
