/*
 * Describes the NLog back end and exports it via MEF as an ILoggingBackEnd, with
 * DependencySpec.NLogPackage as its package dependency.
 */
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Services.Packages;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    [Export(typeof(ILoggingBackEnd))]
    internal class NLogLoggingBackEnd : ILoggingBackEnd
    {
        public DependencySpec Package
        {
            get { return DependencySpec.NLogPackage; }
        }

        public string Caption
        {
            get { return "NLog"; }
        }

        public string Name
        {
            get { return "NLog"; }
        }

        public float Priority
        {
            // 40 places NLog between Log4Net (30) and Enterprise Library (50) in Priority.
            get { return 40; }
        }

        public string ConfigurationHyperlink
        {
            // Points to the NLog configuration-file guide.
            get { return "https://github.com/nlog/nlog/wiki/Configuration-file"; }
        }
    }
}
