/*
 * Reports whether a declaration kind carries semantics: true only for properties, accessors and
 * events, and false for every other kind.
 */
namespace PostSharp.VisualStudio.Model.Code
{
  public static class DeclarationKindExtensions
  {
    public static bool HasSemantics( this DeclarationKind declarationKind )
    {
      switch ( declarationKind )
      {
        case DeclarationKind.Property:
        case DeclarationKind.Accessor:
        case DeclarationKind.Event:
          return true;
      }

      return false;
    }
  }
}
