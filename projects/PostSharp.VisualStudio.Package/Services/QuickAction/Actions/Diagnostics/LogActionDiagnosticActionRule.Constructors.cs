using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.TargetFramework;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    // Constructors of the logging rule, its action and instance, which 034 lost: targets, caption, description and
    // multicasting are 068's LogAction's (types, methods, constructors, events and the assembly, not abstract ones;
    // multicast to methods and constructors), the attribute the diagnostics library's [Log], the package 094's
    // diagnostics patterns package and the projects it fits 095's diagnostics set.
    internal sealed partial class LogActionDiagnosticActionRule
    {
        public LogActionDiagnosticActionRule()
            : base( PackageCompatibilitySet.DiagnosticsPackage,
                    MulticastTargets.Class | MulticastTargets.Struct | MulticastTargets.Method | MulticastTargets.InstanceConstructor |
                    MulticastTargets.StaticConstructor | MulticastTargets.Event | MulticastTargets.Assembly,
                    MulticastAttributes.NonAbstract, DependencySpec.NewDiagnosticsPatternsPackage )
        {
            this.AddAction( new LogAction( this ) );
        }

        private sealed partial class LogAction
        {
            public LogAction( QuickActionRule rule )
                : base( rule, "Add logging", "PostSharp.Patterns.Diagnostics.LogAttribute" )
            {
                this.Category = QuickActionCategory.Diagnostics;
                this.Description = "Add logging instruction before and after selected methods.";
                this.ConfigureMulticasting( MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor,
                                            MulticastAttributes.Default, MulticastAttributes.NonAbstract );
            }
        }
    }

    public partial class LogActionInstance
    {
        public LogActionInstance( CustomAttributeQuickAction parent, QuickActionContext context ) : base( parent, context )
        {
        }
    }
}
