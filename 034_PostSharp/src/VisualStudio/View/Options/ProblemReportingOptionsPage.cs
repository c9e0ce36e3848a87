/*
 * Visual Studio options page that hosts a WPF error-reporting settings control and asks it to
 * reload whenever the page loads.
 */
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;
using System;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Media;

namespace PostSharp.VisualStudio.View.Options
{
    [Guid( "13646ED6-CB1B-4D23-9CA2-12B820D8B7B9" )]
    [ThreadAffine]
    [ComVisible( true )]
    internal class ProblemReportingOptionsPage : WpfBasedOptionsPage
    {
        /// <summary>
        /// The cast throws unless Child is a ProblemReportingOptionsControl, such as the one
        /// CreateWpfControl builds.
        /// </summary>
        public ProblemReportingOptionsControl TypedChild => (ProblemReportingOptionsControl) this.Child;

        protected override void OnLoaded()
        {
            this.TypedChild.Reload();
        }

        /// <summary>
        /// A transparent background lets the hosting dialog's background show through.
        /// </summary>
        protected override UserControl CreateWpfControl => new ProblemReportingOptionsControl { Background = Brushes.Transparent };

        public const string Name = "Error Reporting";
    }
}
