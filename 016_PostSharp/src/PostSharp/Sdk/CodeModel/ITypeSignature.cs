using PostSharp.Sdk.Collections;
using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents a type signature.
    /// </summary>
    public interface ITypeSignature : IModuleElement, IVisitable<ITypeSignature>, IGeneric, IEquatable<ITypeSignature>, IWriteReflectionName
    {
        /// <summary>
        /// Determines whether the type belongs to a classification.
        /// </summary>
        /// <param name="typeClassification">Classification.</param>
        NullableBool BelongsToClassification( TypeClassifications typeClassification );

        /// <summary>
        /// Gets the size of a value of the type on a platform.
        /// </summary>
        /// <param name="platform">Target platform.</param>
        int GetValueSize( PlatformInfo platform );

        /// <summary>
        /// The two arrays substitute for generic type and method parameters that are not closed, as
        /// in IMetadataDeclaration.GetReflectionObject.
        /// </summary>
        Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments );

        Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions );

        /// <summary>
        /// Returns a signature in which generic parameters are replaced through genericMap.
        /// </summary>
        ITypeSignature MapGenericArguments( GenericMap genericMap );

        ITypeSignature GetNakedType( TypeNakingOptions options = TypeNakingOptions.IgnoreAll );

        /// <summary>
        /// Returns the equivalent signature usable in targetModule.
        /// </summary>
        ITypeSignature TranslateType( ModuleDeclaration targetModule );

        TypeDefDeclaration GetTypeDefinition();

        TypeDefDeclaration GetTypeDefinition( BindingOptions bindingOptions );

        bool MatchesReference( ITypeSignature reference );

        int GetCanonicalHashCode();

        /// <summary>
        /// Gets the kind of the type signature.
        /// </summary>
        TypeSignatureElementKind TypeSignatureElementKind { get; }
    }
}
