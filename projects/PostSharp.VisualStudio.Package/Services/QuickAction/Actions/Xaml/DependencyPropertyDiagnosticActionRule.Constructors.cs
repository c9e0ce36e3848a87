using System;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Xaml
{
    // The constructors the dependency-property rule and its action lost (no other copy holds them): the aspect is the
    // XAML library's [DependencyProperty] (its usage: properties; it needs a DependencyObject, XAM050), so the rule
    // takes instance properties of a type derived from DependencyObject; the package is the XAML library (5.0, the
    // version the command rule names as Xaml50Package, in no part), on the common patterns it references; the caption is
    // written from the aspect's name.
    public partial class DependencyPropertyDiagnosticActionRule
    {
        private static readonly DependencySpec xamlPackage =
            new DependencySpec( "PostSharp.Patterns.Xaml", new Version( 5, 0 ), dependencies: new[] { DependencySpec.CommonPatternsPackage },
                                requiresPostSharpTargetsImported: true );

        public DependencyPropertyDiagnosticActionRule()
            : base( null, MulticastTargets.Property, MulticastAttributes.Instance, xamlPackage )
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
