using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Xaml
{
    // The constructors the dependency-property rule and its action lost (no other copy holds them): the aspect is the
    // XAML library's [DependencyProperty] (its usage: properties; it needs a DependencyObject, XAM050), so the rule
    // takes instance properties of a type derived from DependencyObject; the package is the XAML library, as the
    // command rule names it (Xaml50Package); the caption is written from the aspect's name.
    public partial class DependencyPropertyDiagnosticActionRule
    {
        public DependencyPropertyDiagnosticActionRule()
            : base( null, MulticastTargets.Property, MulticastAttributes.Instance, CommandDiagnosticActionRule.PackageSpec.Xaml50Package )
        {
            this.AddFilter( new DeclaringTypeFilter( true, new BaseTypeFilter( "System.Windows.DependencyObject" ) ) );
            this.AddAction( new Action( this ) );
        }

        private partial class Action
        {
            public Action( QuickActionRule rule )
                : base( rule, "Make a dependency property", "PostSharp.Patterns.Xaml.DependencyPropertyAttribute" )
            {
            }
        }
    }
}
