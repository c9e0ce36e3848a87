/*
 * Offers the private thread-aware model on an instance class through ThreadingModelAction. It
 * keeps the base's documentation article unchanged.
 */
using System.ComponentModel.Composition;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.NuGet;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export( typeof(IQuickAction) )]
    internal sealed class PrivateThreadAwareAction : ThreadingModelAction
    {
        /// <summary>
        /// The base turns this into "Apply private thread-aware threading model".
        /// </summary>
        public PrivateThreadAwareAction()
            : base( "private thread-aware",
                    typeof(PrivateThreadAwareAttribute).FullName,
                    PackageSpec.Threading40Package )
        {
            Description = "Make the class thread-aware without implementing a specific threading model. Private thread-aware objects can be used only within the scope of their parent thread-aware object, otherwise an exception is thrown.";
        }
    }
}
