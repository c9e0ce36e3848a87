/*
 * Four field relationship kinds with explicit values; None is zero, the default.
 */
namespace PostSharp.VisualStudio.View.Dialogs.Model
{
    public enum FieldRelationshipKind
    {
        None = 0,
        Child = 1,
        Reference = 2,
        Parent = 3
    }
}
