/*
 * Routes a menu click to the derived command's handler with the debugger options service, but only
 * after that service has finished its asynchronous initialization; clicks that arrive earlier do
 * nothing.
 */
using System;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.View.MenuCommands.DebuggerOptions
{
    public abstract class DebuggerOptionsChangeMenuCommandBase : StaticMenuCommandBase
    {
        private class ImportedServices : AsyncInitializedObject
        {
            public IDebuggerOptions DebuggerOptions { get; private set; }
        }

        private readonly ImportedServices services;

        protected abstract void OnInvoked(IDebuggerOptions options);

        protected sealed override void OnInvoked(object sender, EventArgs e)
        {
            // Checking initialization first keeps derived handlers from receiving a
            // DebuggerOptions value that is not yet set.
            if (this.services.IsInitialized)
                this.OnInvoked(this.services.DebuggerOptions);
        }
    }
}
