/*
 * Stores two advanced settings, a logging switch and a delay after a symbol file changes, as plain
 * properties over private fields, with no logic beyond storage.
 */
using Microsoft;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.UI;

namespace PostSharp.VisualStudio.Services.Configuration
{
    [Aggregatable]
    [Synchronized]
    internal class AdvancedOptions : Options, IAdvancedOptions, IAsyncInitializedService
    {
        private bool logEnabled;
        private int delayAfterSymbolFileChanged;

        public bool LogEnabled
        {
            get
            {
                return logEnabled;
            }

            set
            {
                logEnabled = value;
            }
        }

        public int DelayAfterSymbolFileChanged
        {
            get
            {
                return delayAfterSymbolFileChanged;
            }

            set
            {
                // Any int is stored unchecked, including zero or negative values.
                delayAfterSymbolFileChanged = value;
            }
        }
    }
}
