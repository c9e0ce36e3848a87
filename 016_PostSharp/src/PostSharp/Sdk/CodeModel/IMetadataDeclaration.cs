using PostSharp.Reflection;
using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Base interface of all elements that can be wrapped by a metadata token.
    /// </summary>
    public interface IMetadataDeclaration : IDeclaration, IElement, IModuleElement, ITaggable
    {
        /// <summary>
        /// Gets the <see cref="TypeDefDeclaration"/> that immediately contains the current <see cref="MetadataDeclaration"/>,
        /// or <b>null</b> if the current member is not inside another type.
        /// </summary>
        IType ParentType { get; }

        /// <summary>
        /// Gets the <see cref="IMemberRef"/> that immediately contains the current <see cref="MetadataDeclaration"/>,
        /// or <b>null</b> if the current member is neither inside a method or inside a field.
        /// </summary>
        IMember ParentMember { get; }

        /// <summary>
        /// Gets the <see cref="TokenType"/> of the current <see cref="MetadataDeclaration"/>.
        /// </summary>
        /// <returns>A <see cref="TokenType"/>.</returns>
        TokenType GetTokenType();

        /// <summary>
        /// Gets the <see cref="MetadataToken"/> associated with the current element.
        /// </summary>
        MetadataToken MetadataToken { get; }

        /// <summary>
        /// Gets an instance of the system class that wraps the current instance of <see cref="IMetadataDeclaration"/>,
        /// as open by the current version of PostSharp.
        /// </summary>
        /// <param name="genericTypeArguments">Array of generic types to be substituted for non-closed generic types.</param>
        /// <param name="genericMethodArguments">Array of generic methods to be substituted for non-closed generic methods.</param>
        /// <returns>An instance either of <see cref="Type"/>, 
        /// of <see cref="MethodBase"/> or of <see cref="FieldInfo"/>.</returns>
        [Obsolete]
        object GetReflectionWrapperObject( Type[] genericTypeArguments, Type[] genericMethodArguments );

        /// <summary>
        /// Gets an instance of the system class that wraps the current instance of <see cref="IMetadataDeclaration"/>, 
        /// as open by the assemblies on which the weaver depends.
        /// </summary>
        /// <param name="genericTypeArguments">Array of generic types to be substituted for non-closed generic types.</param>
        /// <param name="genericMethodArguments">Array of generic methods to be substituted for non-closed generic methods.</param>
        /// <returns>A System.Type or a System.Reflection.MemberInfo whose <see cref="MemberInfo.ReflectedType" /> belongs to 
        /// an assembly loaded in the reflection-only context, or a <see cref="Type"/> or a <see cref="MemberInfo"/> that has been
        /// normalized using a  <see cref="AssemblyBindingPolicy"/>. The ReflectedType, or the Type,
        /// will be loaded from those assemblies and not from those specified in the current step of the pipeline, unless
        /// <see cref="BindingOptions.UseReflectionWrapper"/> has been passed.</returns>
        [Obsolete]
        object GetReflectionSystemObject( Type[] genericTypeArguments, Type[] genericMethodArguments );

        /// <summary>
        /// Unlike the two obsolete overloads, this one takes BindingOptions, so the caller chooses
        /// the load context. BindingOptions.UseReflectionWrapper, named in the remarks above, has
        /// the same value as ForReflectionOnly, so either name requests the same behaviour.
        /// genericTypeArguments and genericMethodArguments play the same role as in the overloads
        /// above: they substitute for generic parameters that are not closed. The result is a Type
        /// or a MemberInfo-derived object, so callers must cast.
        /// </summary>
        object GetReflectionObject( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions options );
    }
}
