using System.Linq;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Services.TargetFramework;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    // Constructors of the aggregatable rules and their action instance, which 034 lost. An aggregatable aspect
    // (threading models, disposable, editable object, recordable) goes on a class (068's class-level model actions:
    // instance classes, not interfaces); the wizard step of its instance asks the relationship of the type's
    // reference fields.
    internal abstract partial class AggregatableAttributeQuickActionDiagnosticActionRule
    {
        protected AggregatableAttributeQuickActionDiagnosticActionRule( PackageCompatibilitySet acceptableProjects, DependencySpec package )
            : base( acceptableProjects, MulticastTargets.Class, MulticastAttributes.Instance, package )
        {
            this.AddFilter( new NegateFilter( new IsInterfaceFilter() ) );
        }
    }

    public partial class AggregatableClientActionInstance
    {
        public AggregatableClientActionInstance( CustomAttributeQuickAction parent, QuickActionContext context )
            : base( parent, context )
        {
        }
    }
}

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    using System.Collections.Generic;
    using System.Linq;
    using PostSharp.Patterns.Collections;
    using PostSharp.VisualStudio.Services.Packages;
    using PostSharp.VisualStudio.Services.QuickAction.Filters;

    // The model rules: captions, attributes and descriptions are 068's actions'.
    internal sealed partial class DisposableActionDiagnosticActionRule
    {
        public DisposableActionDiagnosticActionRule() : base( null, DependencySpec.ModelPatternsPackage )
        {
            this.AddAction( new DisposableAction( this ) );
        }

        private sealed partial class DisposableAction
        {
            public DisposableAction( QuickActionRule rule ) : base( rule, "Auto-dispose children", "PostSharp.Patterns.Model.DisposableAttribute" )
            {
                this.Description = "Allow the class to participate in parent-child relationships; implement the IAggregatable interface.";
            }
        }
    }

    internal sealed partial class EditableObjectActionDiagnosticActionRule
    {
        public EditableObjectActionDiagnosticActionRule() : base( null, DependencySpec.ModelPatternsPackage )
        {
            this.AddAction( new EditableObjectAction( this ) );
        }

        private sealed partial class EditableObjectAction
        {
            public EditableObjectAction( QuickActionRule rule ) : base( rule, "Implement IEditableObject", "PostSharp.Patterns.Recording.EditableObjectAttribute" )
            {
                this.Description = "Implement the IEditableObject interface and allow changes in objects to be canceled when the parent UI transaction is canceled.";
            }
        }
    }

    internal sealed partial class RecordableActionDiagnosticActionRule
    {
        public RecordableActionDiagnosticActionRule() : base( null, DependencySpec.ModelPatternsPackage )
        {
            this.AddAction( new RecordableAction( this ) );
        }

        private sealed partial class RecordableAction
        {
            public RecordableAction( QuickActionRule rule ) : base( rule, "Enable undo/redo", "PostSharp.Patterns.Recording.RecordableAttribute" )
            {
                this.Description = "Allow the class to record changes and to participate in undo/redo operations.";
            }
        }
    }

    // The "make aggregatable" rule (095's and 068's Initialize and PopulateActions): offered on a class that has none
    // of the aggregatable attributes, its own and those of the aggregatable rules (the import that the locator would
    // set is taken in the constructor).
    internal sealed partial class ActionRuleAggregatableActionDiagnosticActionRule
    {
        // Created by the package's service repository: the aggregatable rules are the repository's.
        public ActionRuleAggregatableActionDiagnosticActionRule()
            : this( OwnServiceRepository.RunTimeInstance.GetServices( typeof(AggregatableAttributeQuickActionDiagnosticActionRule) )
                                        .Cast<AggregatableAttributeQuickActionDiagnosticActionRule>().ToList() )
        {
        }

        public ActionRuleAggregatableActionDiagnosticActionRule( IReadOnlyList<AggregatableAttributeQuickActionDiagnosticActionRule> aggregatableAttributeProviders )
            : base( null, MulticastTargets.Class, MulticastAttributes.Instance, DependencySpec.ModelPatternsPackage )
        {
            this.aggregatableAttributeProviders = aggregatableAttributeProviders;
            this.AggregatableAttributes = new AdvisableCollection<string> { "PostSharp.Patterns.Model.AggregatableAttribute" };

            foreach ( var provider in this.aggregatableAttributeProviders )
            {
                provider.PopulateAggregatabe( this.AggregatableAttributes );
            }

            this.AddFilter( new NegateFilter( new IsInterfaceFilter() ) );
            this.AddFilter( new NegateFilter( new CustomAttributeFilter( this.AggregatableAttributes.ToArray() ) ) );
            this.AddAction( new AggregatableAction( this ) );
        }

        private sealed partial class AggregatableAction
        {
            public AggregatableAction( QuickActionRule rule ) : base( rule, "Make aggregatable", "PostSharp.Patterns.Model.AggregatableAttribute" )
            {
                this.Description = "Enable the class to be a part of a parent-child relationship and implement the IAggregatable interface.";
            }
        }
    }
}
