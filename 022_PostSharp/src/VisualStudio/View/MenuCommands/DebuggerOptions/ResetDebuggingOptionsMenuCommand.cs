/*
 * Menu command that turns both call stack filtering and stepping over aspects on, then saves the
 * options.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.View.MenuCommands.DebuggerOptions
{
    [ThreadAffine]
    public sealed class ResetDebuggingOptionsMenuCommand : DebuggerOptionsChangeMenuCommandBase
    {
        protected override void OnInvoked(IDebuggerOptions options)
        {
            options.FilterCallStack = true;
            options.StepOverAspects = true;
            // Saves once, after both values are set.
            options.Save();
        }
    }
}
