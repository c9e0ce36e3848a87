/*
 * Holds shared leaf type adapters that differ only in immutability, sealedness and eligible
 * relationship kind. TypeAnalyzer picks one of these presets for a type and caches it per type, so
 * many types share each instance.
 */
namespace PostSharp.Patterns.Model.TypeAdapters
{
    /// <summary>
    /// Implements <see cref="TypeAdapter"/> for simple types (those that have no child).
    /// </summary>
    internal sealed class SimpleTypeAdapter : TypeAdapter
    {
        private readonly bool isImmutable;
        private readonly RelationshipKind eligibleRelationshipKind;

        /// <summary>
        /// Value presets report RelationshipKind.None, so their fields cannot form child or parent
        /// links; the object presets allow ChildOrParentSurrogate.
        /// </summary>
        public static readonly SimpleTypeAdapter ImmutableValue = new SimpleTypeAdapter(true, true, RelationshipKind.None);
        public static readonly SimpleTypeAdapter MutableValue = new SimpleTypeAdapter(false, true, RelationshipKind.None);
        public static readonly SimpleTypeAdapter ImmutableSealedObject = new SimpleTypeAdapter(true, true, RelationshipKind.ChildOrParentSurrogate);
        public static readonly SimpleTypeAdapter MutableSealedObject = new SimpleTypeAdapter(false, true, RelationshipKind.ChildOrParentSurrogate);
        public static readonly SimpleTypeAdapter ImmutableUnsealedObject = new SimpleTypeAdapter(true, false, RelationshipKind.ChildOrParentSurrogate);
        public static readonly SimpleTypeAdapter MutableUnsealedObject = new SimpleTypeAdapter(false, false, RelationshipKind.ChildOrParentSurrogate);
        /// <summary>
        /// Same flags as MutableSealedObject but a separate instance; TypeAnalyzer returns it for
        /// value types that implement IAttachable.
        /// </summary>
        public static readonly SimpleTypeAdapter AttachableStruct = new SimpleTypeAdapter(false, true, RelationshipKind.ChildOrParentSurrogate);

        /// <summary>
        /// Returning true without calling the visitor reports no children and lets the parent's
        /// enumeration continue.
        /// </summary>
        public override bool VisitChildren( object obj, ChildVisitor visitor, ChildVisitorOptions options, object state )
        {
            return true;
        }

        /// <summary>
        /// isSealed goes to the base class, which ANDs it with IsImmutable, so
        /// ImmutableUnsealedObject has IsImmutable true but IsAnyInstanceImmutable false.
        /// </summary>
        public SimpleTypeAdapter( bool isImmutable, bool isSealed, RelationshipKind eligibleRelationshipKind )
            : base( isSealed )
        {
            this.isImmutable = isImmutable;
            this.eligibleRelationshipKind = eligibleRelationshipKind;
        }

        public override bool IsImmutable
        {
            get
            {
                return this.isImmutable;
            }
        }

        public override RelationshipKind EligibleRelationshipKind
        {
            get
            {
                return this.eligibleRelationshipKind;
            }
        }
    }
}
