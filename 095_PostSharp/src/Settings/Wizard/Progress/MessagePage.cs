/*
 * A wizard page holding a message, image, label and caption, with change notifications added by
 * aspect and access bound to its owning thread.
 */
using System.Windows.Media.Imaging;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard.Progress
{
    [ThreadAffine]
    [NotifyPropertyChanged]
    public class MessagePage : WizardPage
    {
        /// <summary>
        /// Hides the base property with new; get and set both forward to the base page's value.
        /// </summary>
        public new string Label
        {
            get { return base.Label; }
            set { base.Label = value; }
        }

        public string Message { get; private set; }

        public new string Caption
        {
            get { return base.Caption; }
            set { base.Caption = value; }
        }

        [Reference]
        public BitmapSource Image { get; private set; }
    }
}
