/*
 * Describes the log4net back end and exports it via MEF as an ILoggingBackEnd; unlike Console and
 * Trace it names a package, DependencySpec.Log4NetPackage.
 */
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Services.Packages;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    [Export(typeof(ILoggingBackEnd))]
    internal class Log4NetLoggingBackEnd : ILoggingBackEnd
    {
        public DependencySpec Package
        {
            get { return DependencySpec.Log4NetPackage; }
        }

        public string Caption
        {
            get { return "Log4Net"; }
        }

        public string Name
        {
            // Name equals Caption here, whereas Console and Trace use different values for the
            // two.
            get { return "Log4Net"; }
        }

        public float Priority
        {
            get { return 30; }
        }

        public string ConfigurationHyperlink
        {
            get { return "http://logging.apache.org/log4net/release/manual/configuration.html"; }
        }
    }
}
