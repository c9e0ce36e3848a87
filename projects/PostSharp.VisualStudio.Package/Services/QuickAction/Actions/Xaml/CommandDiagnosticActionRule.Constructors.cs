using System;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Xaml
{
    // The constructors the command rule, its action and instance lost (no other copy holds them). The XAML library's
    // [Command] makes a property `XCommand` of type ICommand run the method `X()` of its object, and a property or
    // method `CanX` tells whether it can run; so the rule takes the void instance methods of a (non-abstract) type,
    // and its two actions add the command property of the method, the second one with the `CanX` property
    // (AddCanExecuteProperty). The package is the XAML library (5.0, on the common patterns it references); the
    // captions are written from the names.
    public partial class CommandDiagnosticActionRule
    {
        public CommandDiagnosticActionRule()
            : base( null, MulticastTargets.Method, MulticastAttributes.Instance | MulticastAttributes.NonAbstract )
        {
            this.AddFilter( new VoidReturnTypeFilter() );
            this.AddAction( new CommandAction( this, "Add command", false ) );
            this.AddAction( new CommandAction( this, "Add command with CanExecute property", true ) );
        }

        // 034's name of the XAML library's package (Xaml50Package), which no part declares; the dependency-property rule
        // gives it too.
        internal static class PackageSpec
        {
            public static readonly DependencySpec Xaml50Package =
                new DependencySpec( "PostSharp.Patterns.Xaml", new Version( 5, 0 ), dependencies: new[] { DependencySpec.CommonPatternsPackage },
                                    requiresPostSharpTargetsImported: true );
        }

        private partial class CommandAction
        {
            public CommandAction( QuickActionRule rule, string caption, bool addCanExecuteProperty )
                : base( rule, caption )
            {
                this.AddCanExecuteProperty = addCanExecuteProperty;
            }
        }

        private partial class CommandActionInstance
        {
            public CommandActionInstance( CommandAction parent, QuickActionContext context )
                : base( parent, context )
            {
            }
        }
    }
}
