using PostSharp.Reflection;
using System;

namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// Interface for accessing assembly verifications and policies.
    /// </summary>
    public interface IAssemblyBindingPolicy
    {
        /// <summary>
        /// Determines whether the supplied <see cref="PostSharp.Reflection.IAssemblyName"/> matches the policy
        /// and should therefore be replaced.
        /// </summary>
        /// <param name="assemblyName">An assembly name.</param>
        /// <returns><b>true</b> if the supplied assembly name can be replaced, otherwise <b>false</b>.</returns>
        bool Matches( IAssemblyName assemblyName );

        /// <summary>
        /// Resolves an assembly name that matches the policy and has been determined
        /// to be replaceable by one using the <see cref="Binding.IAssemblyBindingPolicy.Matches"/>.
        /// </summary>
        /// <param name="oldAssemblyName">An assembly name.</param>
        /// <returns>A resolved assembly name.</returns>
        /// <exception cref="InvalidOperationException">The assembly name has not been validated by the <see cref="Binding.IAssemblyBindingPolicy.Matches"/>
        /// or has been invalidated by this method.</exception>
        IAssemblyName ResolveAssembly( IAssemblyName oldAssemblyName );

        /// <summary>
        /// Gets a short description of the policy and the nature of the binding redirection (old version number).
        /// </summary>
        string OldName { get; }

    }
}
