using System.Collections.Generic;
using System.Reflection;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
  /// <summary>
  ///     Common interface of <see cref="TypeDefDeclaration" />, <see cref="TypeSpecDeclaration" />,
  ///     and <see cref="GenericParameterDeclaration" />.
  /// </summary>
  public interface ITypeDeclaration : INamedMetadataDeclaration, INamed
  {
    TypeAttributes Attributes { get; }

    /// <summary>
    /// This collection is read-only and holds ITypeDeclaration items, unlike
    /// INamedType.NestedTypes, which is an INamedTypeCollection.
    /// </summary>
    IReadOnlyCollection<ITypeDeclaration> NestedTypes { get; }


    TypeDefDeclaration GetTypeDefinition();
  }
}
