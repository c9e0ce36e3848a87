/*
 * Menu command that flips the debugger's call stack filtering option and saves the result.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.View.MenuCommands.DebuggerOptions
{
    [ThreadAffine]
    public sealed class PrettifyCallstackDebuggerMenuCommand : DebuggerOptionsChangeMenuCommandBase
    {
        protected override void OnInvoked(IDebuggerOptions options)
        {
            // Two successive clicks therefore return the option to its starting value.
            options.FilterCallStack = !options.FilterCallStack;
            options.Save();
        }
    }
}
