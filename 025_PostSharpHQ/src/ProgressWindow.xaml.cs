/*
 * Small WPF window that binds to its own Text property and lets an optional Cancel button raise
 * CancelClicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.HQ
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();

            IconHelper.RemoveIcon( this );
            // The window is its own data context, so XAML bindings reach Text directly.
            DataContext = this;
        }

        public string Text { get; set; }

        private void CancelButton_OnClick( object sender, RoutedEventArgs e )
        {
            // Disabled after the first click, so subscribers are told about a cancel once.
            cancelButton.IsEnabled = false;

            EventHandler handler = CancelClicked;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public bool IsCancelVisible
        {
            get { return cancelButton.Visibility == Visibility.Visible; }
            // Collapsed rather than hidden, so the button takes no space while not shown.
            set { cancelButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public event EventHandler CancelClicked;
    }
}
