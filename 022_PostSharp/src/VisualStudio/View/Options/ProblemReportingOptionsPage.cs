/*
 * Hosts a WPF error-reporting settings control in an options page, created with a transparent
 * background and reloaded each time the page loads.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using PostSharp.Patterns.Threading;
namespace PostSharp.VisualStudio.View.Options
{
    [ComVisible( true )]
    [ThreadAffine]
    [Guid( "13646ED6-CB1B-4D23-9CA2-12B820D8B7B9" )]
    internal class ProblemReportingOptionsPage : WpfBasedOptionsPage
    {
        public const string Name = "Error Reporting";
        /// <summary>
        /// Casting through object makes the conversion a runtime check, which throws
        /// InvalidCastException when Child holds another type.
        /// </summary>
        public PostSharp.Settings.Ceip.ProblemReportingOptionsControl TypedChild => (PostSharp.Settings.Ceip.ProblemReportingOptionsControl)(object)Child;

        protected override void OnLoaded()
        {
            TypedChild.Reload();
        }

        protected override UserControl CreateWpfControl => new PostSharp.Settings.Ceip.ProblemReportingOptionsControl { Background = Brushes.Transparent };
    }
}
