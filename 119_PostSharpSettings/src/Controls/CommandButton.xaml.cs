/*
 * A WPF button with a bindable Title string held in a dependency property; the constructor loads
 * its layout from the paired XAML.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Xaml;
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.Settings.Controls
{
    /// <summary>
    /// Interaction logic for CommandButton.xaml
    /// </summary>
    [ThreadAffine]
    public partial class CommandButton : Button
    {
        /// <summary>
        /// Registered without metadata, so Title is null until set.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(CommandButton));
        public string Title { get { return (string)GetValue(TitleProperty); } set { SetValue(TitleProperty, value); } }

        public CommandButton()
        {
            this.InitializeComponent();
        }
    }
}
