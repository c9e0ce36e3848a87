/*
 * Supplies an adapter that reports its type as immutable and visits no children; TypeAnalyzer
 * registers it for System.Windows.DependencyProperty.
 */
using System;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    internal sealed class ImmutableTypeAdapterFactory : TypeAdapterFactory
    {
        public override TypeAdapter CreateTypeAdapter(Type type)
        {
            return new Adapter( type );
        }

        private class Adapter : TypeAdapter
        {
            public Adapter( Type type ) : base( type )
            {
            }

            public override bool VisitChildren(object obj, ChildVisitor visitor, ChildVisitorOptions options, object state)
            {
                // Returning true reports a finished enumeration in which no child was visited.
                return true;
            }

            public override bool IsImmutable
            {
                get
                {
                    return true;
                }
            }
        }
    }
}
