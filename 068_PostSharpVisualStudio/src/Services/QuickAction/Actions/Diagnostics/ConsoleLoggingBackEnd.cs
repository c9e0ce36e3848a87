/*
 * Describes the System.Console logging back end and exports it through MEF under the
 * ILoggingBackEnd contract, so it is discovered alongside the other back ends.
 */
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Services.Packages;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    [Export(typeof(ILoggingBackEnd))]
    internal class ConsoleLoggingBackEnd : ILoggingBackEnd
    {
        public DependencySpec Package
        {
            // Null means this back end brings no package dependency, so readers of Package must
            // allow for null.
            get { return null; }
        }

        public string Caption
        {
            get { return "System.Console"; }
        }

        public string Name
        {
            get { return "Console"; }
        }

        public float Priority
        {
            get { return 20; }
        }

        public string ConfigurationHyperlink
        {
            get { return null; }
        }
    }
}
