/*
 * WPF button whose Title text is stored in a dependency property, so XAML can bind, style or
 * animate it. The ThreadAffine aspect ties each instance to the thread that creates it.
 */
using System.Windows.Controls;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Controls
{
    /// <summary>
    /// Interaction logic for CommandButton.xaml
    /// </summary>
    [ThreadAffine]
    public partial class CommandButton : Button
    {
        /// <summary>
        /// Identifies the Title dependency property.
        /// </summary>
        public static readonly System.Windows.DependencyProperty TitleProperty =
            System.Windows.DependencyProperty.Register(
                nameof(Title), typeof(string), typeof(CommandButton));

        public CommandButton()
        {
            InitializeComponent();
        }

        public string Title
        {
            // The cast yields null while Title is unset, because the registration supplies no
            // default value.
            get { return (string) this.GetValue(TitleProperty); }
            set { this.SetValue(TitleProperty, value); }
        }
    }
}
