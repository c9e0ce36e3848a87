/*
 * Routes unhandled exceptions from the WPF dispatcher and from the AppDomain to one of two
 * outcomes. A dispatcher exception is always marked handled, then shown in a message box if it is
 * an IOException or if a report is already under way; otherwise it goes to ReportException.
 * ReportException tags the exception with the application name and the assembly's file version and
 * hands it to the SDK packager inside an InExceptionHandling scope. That scope raises a shared
 * counter until disposed, so dispatcher exceptions raised while reporting get a message box
 * instead of another report.
 */
using System;
using System.Windows;

namespace PostSharp.HQ
{
    public partial class App : Application
    {
        /// <summary>
        /// Count of open InExceptionHandling scopes, changed only through Interlocked so scopes on
        /// different threads are counted correctly.
        /// </summary>
        static int exceptionHandlingCounter;

        public App()
        {
            this.DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        }

        static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ReportException((Exception) e.ExceptionObject);
        }

        public static IDisposable InExceptionHandling()
        {
            System.Threading.Interlocked.Increment(ref exceptionHandlingCounter);
            return new InExceptionHandlingCookie();
        }
        class InExceptionHandlingCookie : IDisposable
        {
            public void Dispose()
            {
                System.Threading.Interlocked.Decrement(ref exceptionHandlingCounter);
            }
        }
        static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
        {
            // Set before branching so the dispatcher treats every exception as handled, whichever
            // way it is then surfaced.
            args.Handled = true;
            if (exceptionHandlingCounter > 0 || args.Exception is System.IO.IOException)
            {
                MessageBox.Show(args.Exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                ReportException(args.Exception);
            }
        }

        static void ReportException(Exception exception)
        {
            using (InExceptionHandling())
            {
                var assemblyPath = typeof(App).Assembly.Location;
                var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assemblyPath);
                var version = new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
                PostSharp.Sdk.User.ExceptionPackager.SetApplicationInfo("PostSharp 2.1", version, PostSharp.Sdk.ApplicationInfo.Build);
                PostSharp.Sdk.User.ExceptionPackager.ReportException(exception);
            }
        }
    }
}
