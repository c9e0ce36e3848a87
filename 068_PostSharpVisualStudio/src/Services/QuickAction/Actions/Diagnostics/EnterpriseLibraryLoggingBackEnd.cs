/*
 * Describes the Enterprise Library logging back end and exports it through MEF as an
 * ILoggingBackEnd, pairing its caption and short name with the package it depends on.
 */
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Services.Packages;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    [Export(typeof(ILoggingBackEnd))]
    internal class EnterpriseLibraryLoggingBackEnd : ILoggingBackEnd
    {
        public DependencySpec Package
        {
            get { return DependencySpec.EnterpriseLibraryPackage; }
        }

        public string Caption
        {
            get { return "Enterprise Library"; }
        }

        public string Name
        {
            get { return "EnterpriseLibrary"; }
        }

        public float Priority
        {
            // 50 is the highest Priority among the five back ends shown.
            get { return 50; }
        }

        public string ConfigurationHyperlink
        {
            get { return "http://msdn.microsoft.com/en-us/library/dn440731(v=pandp.60).aspx"; }
        }
    }
}
