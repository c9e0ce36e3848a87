using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    // Constructors of the member-relationship rule (COM002) and its actions, which 034 lost: the actions are 095's and
    // 068's PopulateActions (child, reference, parent, in that order); the rule takes the instance fields and
    // properties of reference type (the model library's relationships) of a type that carries one of the aggregatable
    // attributes its fields list, without a relationship attribute (each action's attribute, negated by the base);
    // the captions are 068's child title ("Annotate as Child") and its form for the two others.
    internal abstract partial class MemberRelationshipActionDiagnosticBaseActionRule
    {
        protected MemberRelationshipActionDiagnosticBaseActionRule()
            : base( null, MulticastTargets.Field | MulticastTargets.Property, MulticastAttributes.Instance, DependencySpec.ModelPatternsPackage )
        {
            this.AddFilter( new DeclaringTypeFilter( true, new CustomAttributeFilter( AggregatableAttributes ) ) );
            this.AddFilter( new ReferenceTypeLocationFilter() );
            this.AddAction( new ChildAction( this ) );
            this.AddAction( new ReferenceAction( this ) );
            this.AddAction( new ParentAction( this ) );
        }
    }

    internal abstract partial class MemberRelationshipAction
    {
        protected MemberRelationshipAction( QuickActionRule rule, string relationship )
            : base( rule, "Annotate as " + relationship, "PostSharp.Patterns.Model." + relationship + "Attribute" )
        {
        }
    }

    internal partial class ChildAction
    {
        public ChildAction( QuickActionRule rule ) : base( rule, "Child" )
        {
        }
    }

    internal partial class ReferenceAction
    {
        public ReferenceAction( QuickActionRule rule ) : base( rule, "Reference" )
        {
        }
    }

    internal partial class ParentAction
    {
        public ParentAction( QuickActionRule rule ) : base( rule, "Parent" )
        {
        }
    }
}
