/*
 * Supplies one shared adapter for every type it is registered for, such as the System.Windows
 * namespace tree. The adapter allows only reference relationships and is unsealed and not
 * immutable.
 */
using PostSharp.Patterns.Model.TypeAdapters;
using PostSharp.Reflection;
using System;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    internal sealed class UITypeAdapterFactory : TypeAdapterFactory
    {
        public override TypeAdapter CreateTypeAdapter( Type type )
        {
            // The type argument is ignored; every type shares Instance, whose AdaptedType is
            // unset.
            return Adapter.Instance;
        }

        private sealed class Adapter : TypeAdapter
        {
            public static readonly UITypeAdapterFactory.Adapter Instance = new UITypeAdapterFactory.Adapter();

            private Adapter()
                : base( false )
            {
            }

            public override bool VisitChildren(object obj, ChildVisitor visitor, ChildVisitorOptions options, object state)
            {
                // Child enumeration is not supported for these types and always throws.
                throw new NotSupportedException();
            }

            public override RelationshipKind EligibleRelationshipKind
            {
                get
                {
                    return RelationshipKind.Reference;
                }
            }
        }
    }
}
