/*
 * Reports whether a declaration kind has semantics: only accessors, events and properties return
 * true, and any other kind falls through to false.
 */
namespace PostSharp.VisualStudio.Model.Code
{
    public static class DeclarationKindExtensions
    {
        public static bool HasSemantics( this DeclarationKind declarationKind )
        {
            switch ( declarationKind )
            {
                case DeclarationKind.Accessor:
                case DeclarationKind.Event:
                case DeclarationKind.Property:
                    return true;

                default:
                    return false;
            }
        }
    }
}
