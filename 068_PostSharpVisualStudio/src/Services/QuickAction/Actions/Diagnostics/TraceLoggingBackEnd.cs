/*
 * Describes the System.Diagnostics.Trace back end and exports it via MEF as an ILoggingBackEnd;
 * like Console it names no package.
 */
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Services.Packages;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    [Export(typeof(ILoggingBackEnd))]
    internal class TraceLoggingBackEnd : ILoggingBackEnd
    {
        public DependencySpec Package
        {
            // No DependencySpec, since System.Diagnostics.Trace ships with the .NET Framework.
            get { return null; }
        }

        public string Caption
        {
            get { return "System.Diagnostics.Trace"; }
        }

        public string Name
        {
            get { return "Trace"; }
        }

        public float Priority
        {
            // 10 is the lowest Priority of the five back ends shown.
            get { return 10; }
        }

        public string ConfigurationHyperlink
        {
            get { return "http://msdn.microsoft.com/en-us/library/zh3a61fw(v=vs.110).aspx"; }
        }
    }
}
