using System;
using System.Reflection;
using System.Runtime.Versioning;
using PostSharp.Constraints;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Common interface of <see cref="AssemblyDeclaration"/>, <see cref="WeakAssemblyDeclaration"/> and <see cref="IAssembly"/>.
    /// </summary>
    [Obfuscation( Exclude = true, ApplyToMembers = true )]
    [InternalImplement]
    public interface IAssemblyIdentity : IAssemblyName
    {
        string Path { get; }
        Guid Guid { get; }
        /// <summary>
        /// This is a System.Runtime.Versioning.FrameworkName, so it carries an identifier, a
        /// version and an optional profile.
        /// </summary>
        FrameworkName TargetFramework { get; }
        bool IsReferenceAssembly { get; }
    }
}
