/*
 * Threading quick action that applies the deadlock detection policy at assembly level. The
 * attribute type is given as a string, so this file needs no compile-time reference to it.
 */
using System.ComponentModel.Composition;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export( typeof(IQuickAction) )]
    internal class DeadlockDetectionAction : CustomAttributeQuickAction
    {
        /// <summary>
        /// MulticastTargets.Assembly makes this the only action in the folder offered on an
        /// assembly rather than on a type or member. It uses the 3.0 threading package.
        /// </summary>
        public DeadlockDetectionAction()
            : base( "Deadlock detection",
                    QuickActionCategory.Threading,
                    "PostSharp.Patterns.Threading.DeadlockDetectionPolicy",
                    PackageSpec.Threading30Package,
                    MulticastTargets.Assembly,
                    MulticastAttributes.Default )
        {
            this.Description = "Detect deadlocks in your application and throws an exception with detailed diagnostic information when one is found, instead of letting the application freeze. For better results, this policy should be added to all projects of the solution.";
        }
    }
}
