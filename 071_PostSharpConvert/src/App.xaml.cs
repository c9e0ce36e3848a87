/*
 * Application class that shows any exception left unhandled on the UI dispatcher in an error
 * message box and marks it handled, so the application keeps running after the error.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace PostSharp.Convert
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            this.DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
            MessageBox.Show(args.Exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        }
    }
}
