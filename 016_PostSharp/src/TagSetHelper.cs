using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

internal static class TagSetHelper
{
  private static readonly TagId TypeLoadedTagId = TagId.Register("{DE4FD6B4-0AAC-47b0-B0A6-9FA65C56F7E5}");

  /// <summary>
  /// Marks a <see cref="MetadataDeclaration"/> with a given tag.
  /// </summary>
  /// <param name="declaration">The <see cref="MetadataDeclaration"/></param>
  /// <param name="tag" >The tag</param>
  public static void AddTag(MetadataDeclaration declaration, string tag)
  {
    Set<string> set = (Set<string>) declaration.GetTag(TypeLoadedTagId);
    if (set == null)
    {
      set = new Set<string>();
      declaration.SetTag(TypeLoadedTagId, set);
      set.Add(tag);
    }
    else
    {
      if (!set.Contains(tag)) set.Add(tag);
    }
  }


  /// <summary>
  /// Determines if a <see cref="MetadataDeclaration"/> has a given tag.
  /// </summary>
  /// <param name="declaration">The <see cref="MetadataDeclaration"/></param>
  /// <param name="tag">The tag</param>
  /// <returns><b>True</b> if <paramref name="declaration"/> has the <paramref name="tag"/>,
  /// <b>false</b> otherwise.</returns>
  public static bool HasTag(MetadataDeclaration declaration, string tag)
  {
    Set<string> set = (Set<string>) declaration.GetTag(TypeLoadedTagId);
    return set != null && set.Contains(tag);
  }

  /// <summary>
  /// Determines if a <see cref="IType"/> has a given tag on itself or on one of its base types,
  /// unless the declaring module of the current <see cref="IType"/> is different from the current one.
  /// </summary>
  /// <param name="type">The <see cref="IType"/></param>
  /// <param name="tag">The tag</param>
  /// <returns><b>True</b> if <paramref name="type"/> or one of its base type has the <paramref name="tag"/>,
  /// <b>false</b> otherwise</returns>
  public static bool HasTagInHierarchy(IType type, string tag)
  {
    TypeDefDeclaration typeDef = type.GetTypeDefinition();

    if (typeDef.Module != type.Module) return false;

    if (HasTag(typeDef, tag)) return true;

    IType baseType = typeDef.BaseType;

    return baseType != null && HasTagInHierarchy(baseType, tag);
  }
}
