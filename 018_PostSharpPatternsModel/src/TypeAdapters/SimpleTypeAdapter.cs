/*
 * Provides shared adapters that differ only in three flags: immutable or not, sealed or not, and
 * which relationship kind they allow. TypeAnalyzer picks one of these static instances for types
 * that have no registered factory.
 */
namespace PostSharp.Patterns.Model.TypeAdapters
{
    internal sealed class SimpleTypeAdapter : TypeAdapter
    {
        /// <summary>
        /// isSealed goes to the base class, where it decides IsAnyInstanceImmutable together with
        /// IsImmutable; AdaptedType stays unset through this constructor.
        /// </summary>
        public SimpleTypeAdapter( bool isImmutable, bool isSealed, RelationshipKind eligibleRelationshipKind )
            : base( isSealed )
        {
            this.isImmutable = isImmutable;
            this.eligibleRelationshipKind = eligibleRelationshipKind;
        }

        private readonly bool isImmutable;
        private readonly RelationshipKind eligibleRelationshipKind;

        /// <summary>
        /// Value-type adapters allow no relationship at all.
        /// </summary>
        public static readonly SimpleTypeAdapter ImmutableValue = new SimpleTypeAdapter( true, true, RelationshipKind.None );
        public static readonly SimpleTypeAdapter MutableValue = new SimpleTypeAdapter( false, true, RelationshipKind.None );
        public static readonly SimpleTypeAdapter ImmutableSealedObject = new SimpleTypeAdapter( true, true, RelationshipKind.ChildOrParentSurrogate );
        public static readonly SimpleTypeAdapter MutableSealedObject = new SimpleTypeAdapter( false, true, RelationshipKind.ChildOrParentSurrogate );
        public static readonly SimpleTypeAdapter ImmutableUnsealedObject = new SimpleTypeAdapter( true, false, RelationshipKind.ChildOrParentSurrogate );
        public static readonly SimpleTypeAdapter MutableUnsealedObject = new SimpleTypeAdapter( false, false, RelationshipKind.ChildOrParentSurrogate );
        /// <summary>
        /// Same flags as MutableSealedObject: a struct counts as sealed and mutable yet may act as
        /// child or parent surrogate.
        /// </summary>
        public static readonly SimpleTypeAdapter AttachableStruct = new SimpleTypeAdapter( false, true, RelationshipKind.ChildOrParentSurrogate );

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

        /// <summary>
        /// No children are visited; true means the enumeration ran to the end.
        /// </summary>
        public override bool VisitChildren(object obj, ChildVisitor visitor, ChildVisitorOptions options, object state)
        {
            return true;
        }
    }
}
