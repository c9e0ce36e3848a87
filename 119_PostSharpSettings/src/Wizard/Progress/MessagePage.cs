/*
 * A wizard page showing a message and image; the NotifyPropertyChanged aspect raises its property
 * changes and ThreadAffine ties access to one thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Recording;
using PostSharp.Patterns.Utilities;


namespace PostSharp.Settings.Wizard.Progress
{
    /// <summary>
    /// Interaction logic for MessagePage.xaml
    /// </summary>
    [NotifyPropertyChanged, ThreadAffine]
    public partial class MessagePage : WizardPage
    {
        public string Message { get; private set; }

        /// <summary>
        /// Marked as a reference, not a child owned by this page.
        /// </summary>
        [Reference]
        public BitmapSource Image { get; private set; }

        /// <summary>
        /// Hides the base Label but stores into it, so both share one value.
        /// </summary>
        public new string Label { get { return base.Label; } set { base.Label = value; } }
        public new string Caption { get { return base.Caption; } set { base.Caption = value; } }
    }

}
