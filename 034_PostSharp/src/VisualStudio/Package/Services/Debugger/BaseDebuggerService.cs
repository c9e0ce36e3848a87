/*
 * Supplies debugger-related services with a shared, refreshable snapshot of the debugger options
 * and a way to write lines to the Visual Studio Debug output pane. Setup waits for the global
 * service provider to initialize; until then DebuggerOptions and the pane stay null and WriteLine
 * writes nothing.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.Package.Services.Debugger
{
    internal abstract class BaseDebuggerService : IPartImportsSatisfiedNotification
    {
        [Import] private IOptionsService optionsService;
        [Import(typeof(SVsServiceProvider))] private IServiceProvider serviceProvider;
        private IVsOutputWindowPane debugPane;
        protected CachedDebuggerOptions DebuggerOptions { get; private set; }

        protected BaseDebuggerService()
        {
            PostSharp.VisualStudio.GlobalServiceProvider.AddInitializeAction(
                serviceProvider =>
                {
                    // Composing imports fills both imported fields and, through
                    // IPartImportsSatisfiedNotification, runs OnImportsSatisfied, so
                    // optionsService is set before the next two lines.
                    AttributedModelServices.SatisfyImportsOnce(serviceProvider, this);
                    this.optionsService.DebuggerOptions.Changed += this.OnDebuggerOptionsChanged;
                    this.DebuggerOptions = new CachedDebuggerOptions(this.optionsService.DebuggerOptions);
                });
        }

        void OnDebuggerOptionsChanged(object sender, EventArgs e)
        {
            // The snapshot is replaced before the virtual hook runs, so overrides read the new
            // values.
            this.DebuggerOptions = new CachedDebuggerOptions(this.optionsService.DebuggerOptions);
            this.OnDebuggerOptionsChanged();
        }

        protected virtual void OnDebuggerOptionsChanged()
        {
        }

        public void OnImportsSatisfied()
        {
            var outputWindow = (IVsOutputWindow) this.serviceProvider.GetService(typeof(SVsOutputWindow));
            Guid id = VSConstants.GUID_OutWindowDebugPane;
            outputWindow.GetPane(ref id, out this.debugPane);
        }

        protected void WriteLine(string format, params object[] args)
        {
            if (this.debugPane != null)
            {
                // With no args the format is written unchanged, so braces in it need no escaping.
                string message = args.Length == 0 ? format : string.Format(format, args);
                this.debugPane.OutputStringThreadSafe("PostSharp: " + message + Environment.NewLine);
            }
        }
    }


}
