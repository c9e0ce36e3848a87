using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Services.TargetFramework;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    // The constructors of the child-field-type rule (COM008) and its action, which 034 lost: the targets, filters and
    // caption are those of 034's older snapshot of the rule (Package/Services/ChildFieldTypeRule: instance [Child]
    // fields and properties typed as a list, collection, observable collection or dictionary; the model package's
    // projects); the language service, an import the locator would set, is taken in the constructor. The action adds
    // no package (it rewrites the member's type), so it requires no version.
    internal partial class ChildFieldTypeRuleActionRule
    {
        // Created by the package's service repository: the language service is the repository's.
        public ChildFieldTypeRuleActionRule() : this( AsyncRef<ILanguageService>.Service<ILanguageService>() )
        {
        }

        public ChildFieldTypeRuleActionRule( AsyncRef<ILanguageService> languageAdapterFactory )
            : base( PackageCompatibilitySet.ModelPackage, MulticastTargets.Field | MulticastTargets.Property, MulticastAttributes.Instance )
        {
            this.languageAdapterFactory = languageAdapterFactory;

            this.AddFilter( new CustomAttributeFilter( "PostSharp.Patterns.Model.ChildAttribute" ) );
            this.AddFilter( new OrFilter( new IQuickActionFilter[]
            {
                new LocationTypeFilter( typeof(List<>).FullName ), new LocationTypeFilter( typeof(Collection<>).FullName ),
                new LocationTypeFilter( typeof(ObservableCollection<>).FullName ), new LocationTypeFilter( typeof(Dictionary<,>).FullName )
            } ) );
            this.AddAction( new ChildFieldTypeRuleAction( this ) );
        }

        private partial class ChildFieldTypeRuleAction
        {
            public ChildFieldTypeRuleAction( ChildFieldTypeRuleActionRule parent )
                : base( parent, "Change type to AdvisableCollection or AdvisableDictionary" )
            {
                this.parent = parent;
                this.DefaultVisibility = QuickActionVisibility.Hidden;
            }

            public override Version RequiredVersion => null;
        }
    }
}
