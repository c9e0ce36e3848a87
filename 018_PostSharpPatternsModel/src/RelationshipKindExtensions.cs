/*
 * Resolves the two placeholder relationship kinds. ChildOrParentSurrogate becomes ParentSurrogate
 * only when surrogates are requested and the items are not references, and Child otherwise.
 * Default becomes the given fallback.
 */
namespace PostSharp.Patterns.Model
{
    static class RelationshipKindExtensions
    {
        internal static RelationshipKind GetRealRelationshipKind(this RelationshipKind relationshipKind, bool defaultToSurrogate, RelationshipKind itemRelationshipKind = RelationshipKind.Reference)
        {
            if (relationshipKind == RelationshipKind.ChildOrParentSurrogate)
            {
                // Because the item kind defaults to Reference, ChildOrParentSurrogate resolves to
                // Child unless the caller passes a non-Reference item kind.
                if (defaultToSurrogate && itemRelationshipKind != RelationshipKind.Reference)
                {
                    return RelationshipKind.ParentSurrogate;
                }
                else
                {
                    return RelationshipKind.Child;
                }
            }
            else
            {
                return relationshipKind;
            }
        }

        internal static RelationshipKind ResolveDefault(this RelationshipKind kind, RelationshipKind fallback)
        {
            if (kind == RelationshipKind.Default)
            {
                return fallback;
            }
            else
            {
                return kind;
            }
        }
    }
}
