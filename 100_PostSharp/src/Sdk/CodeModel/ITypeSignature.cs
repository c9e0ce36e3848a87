using System;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A <see cref="ITypeSignature"/> represents anything that can appear in a method signature.
    /// Represents the concept of anonymous type in metadata.
    /// </summary>
    public interface ITypeSignature : IModuleElement, IVisitable<ITypeSignature>, IGeneric, IEquatable<ITypeSignature>, IWriteReflectionName
    {
        /// <summary>
        /// Callers must handle a null result, which means no size is available.
        /// </summary>
        int? GetValueSize();


        /// <summary>
        /// The two arrays supply the runtime types bound to the type and method generic parameters.
        /// </summary>
        Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments );


        Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions );


        ITypeSignature MapGenericArguments( GenericMap genericMap );


        ITypeSignature GetNakedType( TypeNakingOptions options = TypeNakingOptions.Default );


        ITypeSignature TranslateType( ModuleDeclaration targetModule );


        TypeDefDeclaration GetTypeDefinition( BindingOptions bindingOptions = BindingOptions.Default );

        bool MatchesReference( ITypeSignature reference );

        /// <summary>
        /// Keep this consistent with Equals: equal signatures must produce the same canonical hash
        /// code.
        /// </summary>
        int GetCanonicalHashCode();

        TypeSignatureElementKind TypeSignatureElementKind { get; }

        bool IsSealed { get; }



        bool? IsValueTypeSafe();  // returns null if we don't have enough information



    }
}
