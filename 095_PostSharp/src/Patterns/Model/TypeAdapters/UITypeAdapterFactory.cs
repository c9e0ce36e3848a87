using System;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    /// <summary>
    /// Implements a type adapter factory for classes in the 
    /// <c>System.Windows</c> namespaces, whose child model is identifed by the <see cref="FieldRule"/> 
    /// for XAML and WinForms fields.
    /// </summary>
    internal sealed class UITypeAdapterFactory : TypeAdapterFactory
    {
        public override TypeAdapter CreateTypeAdapter( Type type )
        {
            return Adapter.Instance;
        }


        sealed class Adapter : TypeAdapter
        {
            public static readonly Adapter Instance = new Adapter();

            public override bool VisitChildren( object obj, ChildVisitor visitor, ChildVisitorOptions options, object state )
            {
                throw new NotSupportedException();
            }

            public override RelationshipKind EligibleRelationshipKind
            {
                get { return RelationshipKind.Reference; }
            }

            private Adapter()
                : base( false )
            {
            }
        }
    }
}
