/*
 * Relationship kinds for a field; None is 0 and the default.
 */
namespace PostSharp.VisualStudio.View.Dialogs.Model;

public enum FieldRelationshipKind
{
    None,
    Child,
    Reference,
    Parent,
    ChildCollectionOfReferences,
}
