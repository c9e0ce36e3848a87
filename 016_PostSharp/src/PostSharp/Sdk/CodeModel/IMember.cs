using PostSharp.Reflection;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Base interface of all class members.
    /// </summary>
    public interface IMember : IMetadataDeclaration, IWriteReflectionName, INamed
    {
        /// <summary>
        /// Gets the type that declares the current <see cref="IMember"/>.
        /// </summary>
        IType DeclaringType { get; }

        /// <summary>
        /// Gets a flag indicating whether the current <see cref="IMember"/> is
        /// defined at class level (as opposed to instance level).
        /// </summary>
        bool IsStatic { get; }

        /// <summary>
        /// Gets the current <see cref="Visibility"/> of the current member.
        /// </summary>
        Visibility Visibility { get; }
    }
}
