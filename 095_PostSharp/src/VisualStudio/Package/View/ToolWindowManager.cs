/*
 * Shows, hides and positions Visual Studio tool window panes that are found through the package's
 * single instance. Each public method gets its pane from GetToolWindow, which creates the pane
 * only when showing it. The floating variant reads the current window frame from the lazily
 * fetched selection monitor and places the pane near that frame's top-right corner. Shell HRESULTs
 * go to ThrowOnFailure with a message naming the call.
 */
using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Settings;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Package.View
{
    [Export]
    public class ToolWindowManager
    {
        /// <summary>
        /// The shell service is fetched through the global service provider on first use, not when
        /// the manager is constructed.
        /// </summary>
        [Reference]
        private readonly Lazy<IVsMonitorSelection> monitorSelection =
            new Lazy<IVsMonitorSelection>(
                () => (IVsMonitorSelection) Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof (SVsShellMonitorSelection)));

        public T HideToolWindow<T>() where T : ToolWindowPane
        {
            // Passing false makes a pane that was never created come back as null, rather than
            // creating it only to hide it.
            var window = this.GetToolWindow<T>(false);

            if (window != null && window.Frame != null)
                ((IVsWindowFrame) window.Frame).Hide().ThrowOnFailure(nonCriticalFailureMessage: "IVsWindowFrame.Hide failed.");

            return window;
        }

        public T ShowFloatingToolWindow<T>() where T : ToolWindowPane
        {
            const int height = 279;
            monitorSelection.Value.GetCurrentElementValue((uint) VSConstants.VSSELELEMID.SEID_WindowFrame, out object value)
                .ThrowOnFailure("IVsMonitorSelection.GetCurrentElementValue failed.");

            IVsWindowFrame mainWindowFrame = (IVsWindowFrame) value;

            VSSETFRAMEPOS[] array = new VSSETFRAMEPOS[1];
            Guid guid;
            int x;
            int y;
            int width;
            int height2;
            mainWindowFrame.GetFramePos(array, out guid, out x, out y, out width, out height2)
                .ThrowOnFailure("IVsWindowFrame.GetFramePos failed.");

            var metricsToolWindow = this.GetToolWindow<T>(true);
            if (metricsToolWindow.Frame != null)
            {
                var frame = (IVsWindowFrame) metricsToolWindow.Frame;
                frame.IsOnScreen(out int isOnScreen);
                // The pane is positioned only when it is not already on screen, so a visible pane
                // keeps its current position and size.
                if (isOnScreen == 0)
                {
                    frame.SetProperty(-3008, 1).ThrowOnFailure("IVsWindowFrame.SetProperty");
                    frame.ShowNoActivate().ThrowOnFailure("IVsWindowFrame.ShowNoActivate failed.");

                    VSSETFRAMEPOS setFramePos = VSSETFRAMEPOS.SFP_fMove;
                    frame.SetFramePos(setFramePos, ref guid, 0, 0, 450, height)
                        .ThrowOnFailure("IVsWindowFrame.SetFramePos failed.");

                    setFramePos = VSSETFRAMEPOS.SFP_fSize;
                    // The left edge is set 450 + 40 left of the anchor's right edge: with x = 100
                    // and width = 1200 it is 810, and the top is y + 40.
                    frame.SetFramePos(setFramePos, ref guid, x + width - 450 - 40, y + 40, 450, height)
                        .ThrowOnFailure("IVsWindowFrame.SetFramePos failed.");

                    ((IVsWindowFrame2) mainWindowFrame).ActivateOwnerDockedWindow();
                }
            }
            return metricsToolWindow;
        }


        public T ShowToolWindow<T>() where T : ToolWindowPane
        {
            var window = this.GetToolWindow<T>(true);

            if (window != null && window.Frame != null)
                ((IVsWindowFrame) window.Frame).Show().ThrowOnFailure(nonCriticalFailureMessage: "IVsWindowFrame.Show failed.");

            return window;
        }

        /// <summary>
        /// Instance id 0 is always used. The result is null when create is false and no pane
        /// exists.
        /// </summary>
        private T GetToolWindow<T>(bool create) where T : ToolWindowPane
        {
            Type toolWindowClass = typeof(T);
            TraceUtility.TraceInformation("ShowToolWindow<{0}>", typeof(T).Name);
            return PostSharpPackage.Instance.FindToolWindow(toolWindowClass, 0, create) as T;
        }
    }
}
