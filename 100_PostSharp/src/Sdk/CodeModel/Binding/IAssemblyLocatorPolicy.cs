using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// Interface for assembly locator policies, i.e. for object that ensure assemblies are found
    /// on the disk.
    /// </summary>
    public interface IAssemblyLocatorPolicy
    {
        /// <summary>
        /// Ask a policy for the assembly identity of an assembly that matches to the requested assembly name.
        /// </summary>
        /// <param name="requestedAssemblyName">An assembly name of the assembly is requested.</param>
        /// <returns>Information about the requested assembly, of <b>null</b> if the policy does not know it.</returns>
        IAssemblyIdentity FindAssembly(IAssemblyName requestedAssemblyName);
    }
}
