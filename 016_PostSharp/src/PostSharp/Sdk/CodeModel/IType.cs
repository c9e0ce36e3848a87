using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents a type that is also a member.
    /// </summary>
    public interface IType : ITypeSignature, IMember
    {
        /// <summary>
        /// Gets the methods of the type.
        /// </summary>
        IMethodCollection Methods { get; }

        /// <summary>
        /// Gets the fields of the type.
        /// </summary>
        IFieldCollection Fields { get; }

        /// <summary>
        /// Gets the attributes of the type.
        /// </summary>
        System.Reflection.TypeAttributes Attributes { get; }

        /// <summary>
        /// Determines whether the type is sealed.
        /// </summary>
        bool IsSealed { get; }

        /// <summary>
        /// Determines whether the type is an interface.
        /// </summary>
        bool IsInterface { get; }

        /// <summary>
        /// Determines whether the type is abstract.
        /// </summary>
        bool IsAbstract { get; }
    }
}
