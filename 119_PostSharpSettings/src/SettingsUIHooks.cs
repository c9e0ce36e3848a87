using PostSharp.Patterns.Threading;
using System;
using System.Windows;

namespace PostSharp.Settings
{
    /// <summary>
    /// Allows to override some methods to control the rendering and behavior
    /// of the Settings UI.
    /// </summary>
    public static class SettingsUIHooks
    {
        /// <summary>
        /// Gets or sets the delegate that shows a modal dialog.
        /// Initial value calls <see cref="Window.ShowDialog"/>.
        /// </summary>
        public static Action<Window> ShowDialogDelegate { get; set; } = (window) => window.ShowDialog();

        /// <summary>
        /// Gets or sets the delegate that gets a dispatcher for WPF UI.
        /// Initial value returns the current WPF dispatcher, or the dispatcher of the current application,
        /// and throws an <see cref="InvalidOperationException"/> when neither is available.
        /// </summary>
        public static Func<IDispatcher> GetWpfDispatcherDelegate{ get; set; } = () =>
            WpfDispatcherFactory.TryGetWpfDispatcher()
            ?? (Application.Current?.Dispatcher != null ? WpfDispatcherFactory.GetDispatcher( Application.Current?.Dispatcher ) : throw new InvalidOperationException( $"Cannot get the WPF dispatcher." ) )
            ;

        /// <summary>
        /// Shows a modal dialog.
        /// </summary>
        /// <param name="window">the window to show.</param>
        public static void ShowDialog( Window window )
            => ShowDialogDelegate.Invoke( window );

        /// <summary>
        /// Gets the dispatcher for the WPF UI.
        /// </summary>
        public static IDispatcher GetWpfDispatcher()
            => GetWpfDispatcherDelegate.Invoke();
    }
}
