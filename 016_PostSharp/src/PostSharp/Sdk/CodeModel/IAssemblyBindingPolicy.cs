using PostSharp.Reflection;
using System.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents the binding mechanism of the current environment.
    /// This can be either Reflection or System.Type.
    /// </summary>
    public interface IAssemblyBindingPolicy
    {
        /// <summary>
        /// Determines whether the current <see cref="IAssemblyBindingPolicy"/> applies
        /// to the specified weaving <see cref="IAssemblyName"/>.
        /// </summary>
        /// <param name="assemblyName">Assembly to be bound.</param>
        /// <returns>True, if the current  <see cref="IAssemblyBindingPolicy"/> applies to the <see cref="IAssemblyName"/>,
        /// otherwise false.</returns>
        bool Matches(IAssemblyName assemblyName);

        /// <summary>
        /// Applies the current <see cref="IAssemblyBindingPolicy"/> to the specified <see cref="IAssemblyName"/>.
        /// </summary>
        /// <param name="oldAssemblyName">The <see cref="IAssemblyName"/> prior to redirection.</param>
        /// <returns>The redirected <see cref="IAssemblyName"/>.</returns>
        IAssemblyName Apply(IAssemblyName oldAssemblyName);

        /// <summary>
        /// Gets the <see cref="OldName"/> assembly name.
        /// </summary>
        string OldName { get; }
    }
}
