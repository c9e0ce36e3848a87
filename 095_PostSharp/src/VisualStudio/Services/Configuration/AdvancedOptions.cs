/*
 * Holds two advanced IDE settings as plain fields, with the Synchronized aspect serializing access
 * to them.
 */
using PostSharp.Aspects;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
    [Synchronized]
    internal class AdvancedOptions : Options, IAdvancedOptions
    {
        private bool diagnosticWindow;
        /// <summary>
        /// Defaults to 15000 until a setter assigns another value.
        /// </summary>
        private int delayAfterSymbolFileChanged = 15000;

        public bool DiagnosticWindow { get => this.diagnosticWindow; set => this.diagnosticWindow = value; }

        public int DelayAfterSymbolFileChanged { get => this.delayAfterSymbolFileChanged; set => this.delayAfterSymbolFileChanged = value; }
    }
}
