/*
 * Wizard page carrying a message and image that only this class can set, and re-exposing the base
 * page's Label and Caption through properties that read and write the base members directly.
 */
using System.Windows.Media.Imaging;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Wizard.Progress
{
    /// <summary>
    /// Interaction logic for MessagePage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class MessagePage : WizardPage
    {
        public string Message { get; private set; }

        /// <summary>
        /// The Reference attribute marks this bitmap as a referenced object rather than a child
        /// owned by the page in PostSharp's object model.
        /// </summary>
        [Reference]
        public BitmapSource Image { get; private set; }

        public string Label
        {
            get { return base.Label; }
            set { base.Label = value; }
        }

        public string Caption
        {
            get { return base.Caption; }
            set { base.Caption = value; }
        }
    }
}
