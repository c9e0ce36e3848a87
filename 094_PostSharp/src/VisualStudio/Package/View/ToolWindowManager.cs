/*
 * A MEF-exported helper that finds or creates the package's tool windows through
 * PostSharpPackage.Instance.FindToolWindow, and hides or shows them. ShowFloatingToolWindow reads
 * the position of the currently selected window frame from the selection monitor. If the tool
 * window is not on screen, it shows it without activation, sizes it to 450 by 279 and places it
 * near that frame's top-right corner. Each HRESULT-returning shell call goes through
 * ExceptionHandler.ThrowOnFailure with a message naming the call.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Settings;
using System;
using System.ComponentModel.Composition;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.Package.View
{
    [Export]
    public class ToolWindowManager
    {
        /// <summary>
        /// Shell frame property id; ShowFloatingToolWindow sets it to 1 on a tool window frame
        /// before showing it.
        /// </summary>
        private const int VSFPROPID_InheritKeyBindings = -3008;

        /// <summary>
        /// Lazy defers the global service lookup until the first floating show.
        /// </summary>
        [Reference]
        private readonly Lazy<IVsMonitorSelection> monitorSelection = new Lazy<IVsMonitorSelection>(
            () => (IVsMonitorSelection)Microsoft.VisualStudio.Shell.Package.GetGlobalService( typeof(SVsShellMonitorSelection) ) );

        public T HideToolWindow<T>()
            where T : ToolWindowPane
        {
            // Passing false means hiding never creates a window; the result is null if none
            // exists.
            var toolWindow = GetToolWindow<T>(false);
            if ((toolWindow != null) && (toolWindow.Frame != null))
                ExceptionHandler.ThrowOnFailure( ((IVsWindowFrame) toolWindow.Frame).Hide(), "IVsWindowFrame.Hide failed." );
            return toolWindow;
        }

        public T ShowFloatingToolWindow<T>()
            where T : ToolWindowPane
        {
            const int windowWidth = 450;
            const int windowHeight = 279;

            object currentValue;
            ExceptionHandler.ThrowOnFailure( monitorSelection.Value.GetCurrentElementValue( (uint) VSConstants.VSSELELEMID.SEID_WindowFrame, out currentValue ),
                                             "IVsMonitorSelection.GetCurrentElementValue failed." );

            // The value read for SEID_WindowFrame is the current frame; its position anchors the
            // floating window.
            var currentWindowFrame = (IVsWindowFrame) currentValue;
            VSSETFRAMEPOS[] framePos = new VSSETFRAMEPOS[1];
            Guid guidWindowFrame;
            int x;
            int y;
            int width;
            int height;
            ExceptionHandler.ThrowOnFailure( currentWindowFrame.GetFramePos( framePos, out guidWindowFrame, out x, out y, out width, out height ),
                                             "IVsWindowFrame.GetFramePos failed." );

            T toolWindow = GetToolWindow<T>(true);
            if (toolWindow.Frame != null)
            {
                IVsWindowFrame toolWindowFrame = (IVsWindowFrame) toolWindow.Frame;
                int isOnScreen;
                toolWindowFrame.IsOnScreen(out isOnScreen);
                // Only a window that is not yet on screen is positioned, so one already visible
                // keeps its current place and size.
                if (isOnScreen == 0)
                {
                    ExceptionHandler.ThrowOnFailure( toolWindowFrame.SetProperty( VSFPROPID_InheritKeyBindings, 1 ),
                                                     "IVsWindowFrame.SetProperty" );
                    ExceptionHandler.ThrowOnFailure( toolWindowFrame.ShowNoActivate(), "IVsWindowFrame.ShowNoActivate failed." );
                    // Size is set first, then position. Example: a current frame at x=100, y=50,
                    // width=1200 puts the window at 100+1200-450-40 = 810, and 50+40 = 90.
                    ExceptionHandler.ThrowOnFailure( toolWindowFrame.SetFramePos( VSSETFRAMEPOS.SFP_fSize, ref guidWindowFrame, 0, 0, windowWidth, windowHeight ),
                                                     "IVsWindowFrame.SetFramePos failed." );
                    ExceptionHandler.ThrowOnFailure( toolWindowFrame.SetFramePos( VSSETFRAMEPOS.SFP_fMove, ref guidWindowFrame, x + width - windowWidth - 40, y + 40, windowWidth, windowHeight ),
                                                     "IVsWindowFrame.SetFramePos failed." );

                    ((IVsWindowFrame2) currentWindowFrame).ActivateOwnerDockedWindow();
                }
            }

            return toolWindow;
        }

        public T ShowToolWindow<T>()
            where T : ToolWindowPane
        {
            T toolWindow = GetToolWindow<T>(true);
            if ((toolWindow != null) && (toolWindow.Frame != null))
                ExceptionHandler.ThrowOnFailure( ((IVsWindowFrame) toolWindow.Frame).Show(), "IVsWindowFrame.Show failed." );
            return toolWindow;
        }

        private T GetToolWindow<T>(bool create)
            where T : ToolWindowPane
        {
            Type toolWindowType = typeof ( T );

            TraceUtility.TraceInformation( "ShowToolWindow<{0}>", typeof ( T ).Name );
            // Instance id 0; the "as T" cast yields null if the found pane is not of type T.
            ToolWindowPane toolWindow = (ToolWindowPane)PostSharpPackage.Instance.FindToolWindow( toolWindowType, 0, create);
            return toolWindow as T;
        }
    }
}
