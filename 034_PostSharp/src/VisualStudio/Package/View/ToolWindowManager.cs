/*
 * Shows, hides and positions Visual Studio tool window panes that are looked up through the
 * package singleton. Each public method gets its pane from GetToolWindow, which creates a missing
 * pane only when showing. The floating variant first reads the position of the currently active
 * window frame, lets the caller fill the pane's content, then sizes the pane's frame from the
 * measured content and places it near the top-right corner of that parent frame. The class carries
 * the thread-affine attribute, so its methods belong to the thread that owns the instance.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.View;
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Package.View
{
    [ThreadAffine]
    public partial class ToolWindowManager : IThreadAffineService
    {
        private AsyncRef<IThemeService> themeService;

        /// <summary>
        /// Resolved from the global service provider on first use; only the floating show path
        /// needs it.
        /// </summary>
        [Reference]
        private readonly Lazy<IVsMonitorSelection> monitorSelection = new Lazy<IVsMonitorSelection>(() => (IVsMonitorSelection) Microsoft.VisualStudio.Shell.Package.GetGlobalService( typeof(SVsShellMonitorSelection) ));

        public async Task<T> HideToolWindowAsync<T>() where T : ToolWindowPane
        {
            // Passing false means hiding never creates a pane, so a pane that was never opened
            // yields null, which is returned unchanged.
            var window = this.GetToolWindow<T>( false );

            if ( window?.Frame != null )
            {
                ExceptionHandler.ThrowOnFailure( ((IVsWindowFrame) window.Frame).Hide(), "IVsWindowFrame.Hide failed." );
            }

            return window;
        }

        public async Task<T> ShowFloatingToolWindowAsync<T>( Func<Control, ValueTask> loadActionAsync = null )
            where T : ToolWindowPane
        {
            // The active window frame is the parent whose position anchors the floating pane.
            ExceptionHandler.ThrowOnFailure( this.monitorSelection.Value.GetCurrentElementValue( unchecked((uint) VSConstants.VSSELELEMID.SEID_WindowFrame), out var x ), "IVsMonitorSelection.GetCurrentElementValue failed." );
            var parentFrame = (IVsWindowFrame) x;
            var framePositions = new VSSETFRAMEPOS[1];

            // Only the parent's left, top and width are used later, and its guid is passed back to
            // SetFramePos.
            ExceptionHandler.ThrowOnFailure( parentFrame.GetFramePos( framePositions, out var parentGuid, out var parentLeft, out var parentTop, out var parentWidth, out _ ), "IVsWindowFrame.GetFramePos failed." );

            // The pane is created if needed, and its content is handed to loadActionAsync before
            // measuring, so the measured size includes the loaded content.
            var window = this.GetToolWindow<T>( true );
            var chromeElement = (Control) window.Content;

            if ( loadActionAsync != null )
            {
                await loadActionAsync( chromeElement );
            }

            if ( window.Frame != null )
            {
                var frame = (IVsWindowFrame) window.Frame;
                ExceptionHandler.ThrowOnFailure( frame.IsOnScreen( out var isOnScreen ), "IVsWindowFrame.IsOnScreen failed" );

                int currentWidth;
                int currentHeight;

                // A visible frame keeps its current size as a lower bound; a hidden one is shown
                // without activation and counts as 0 by 0, so the resize below always runs for it.
                if ( isOnScreen != 0 )
                {
                    ExceptionHandler.ThrowOnFailure( frame.GetFramePos( new[] {VSSETFRAMEPOS.SFP_fSize}, out _, out _, out _, out currentWidth, out currentHeight ), "IVsWindowFrame.GetFramePos" );
                }
                else
                {
                    ExceptionHandler.ThrowOnFailure( frame.SetProperty( -3008, 1 ), "IVsWindowFrame.SetProperty" );
                    ExceptionHandler.ThrowOnFailure( frame.ShowNoActivate(), "IVsWindowFrame.ShowNoActivate failed." );
                    currentWidth = 0;
                    currentHeight = 0;
                }

                var suggestedWidth = 400;
                var suggestedHeight = 300;

                chromeElement.Measure( new System.Windows.Size(suggestedWidth, suggestedHeight ));

                var source = (System.Windows.Interop.HwndSource) System.Windows.PresentationSource.FromVisual( chromeElement );

                var dpiScale = new System.Windows.Size( 1, 1 );

                var suggestedSize = new System.Windows.Size(
                    chromeElement.DesiredSize.Width * dpiScale.Width,
                    chromeElement.DesiredSize.Height * dpiScale.Height );

                // Casting truncates, so a desired width of 312.7 becomes 312.
                var suggestedWidthInt = (int) (suggestedSize.Width);
                var suggestedHeightInt = (int) (suggestedSize.Height);

                // if window is already bigger, keep its size.
                if ( currentWidth < suggestedWidthInt || currentHeight < suggestedHeightInt )
                {
                    // For example, a hidden frame (0 by 0) with content measuring 320 by 180 is
                    // resized to 320 by 180, then moved 40 below the parent's top with its right
                    // edge 40 inside the parent's: parent left 100 and width 1000 gives x = 100 +
                    // 1000 - 320 - 40 = 740.
                    ExceptionHandler.ThrowOnFailure( frame.SetFramePos( VSSETFRAMEPOS.SFP_fSize, ref parentGuid, 0, 0, suggestedWidthInt, suggestedHeightInt ), "IVsWindowFrame.SetFramePos failed." );
                    ExceptionHandler.ThrowOnFailure( frame.SetFramePos( VSSETFRAMEPOS.SFP_fMove, ref parentGuid, parentLeft + parentWidth - suggestedWidthInt - 40, parentTop + 40, suggestedWidthInt, suggestedHeightInt ), "IVsWindowFrame.SetFramePos failed." );
                    ((IVsWindowFrame2)parentFrame).ActivateOwnerDockedWindow();
                }
            }

            return window;
        }

        public async Task<T> ShowToolWindowAsync<T>() where T : ToolWindowPane
        {
            // Unlike hiding, showing creates the pane when it doesn't exist yet.
            var window = this.GetToolWindow<T>( true );

            if ( window?.Frame != null )
            {
                ExceptionHandler.ThrowOnFailure( ((IVsWindowFrame) window.Frame).Show(), "IVsWindowFrame.Show failed." );
            }

            return window;
        }

        private T GetToolWindow<T>( bool create ) where T : ToolWindowPane
        {
            var paneType = typeof(T);
            // The trace text reads ShowToolWindow for both show and hide lookups.
            TraceUtility.TraceInformation( "ShowToolWindow<{0}>", typeof(T).Name );

            // Instance id 0 is requested, and `as T` turns a result of another type into null.
            return PostSharpPackage.Instance.FindToolWindow( paneType, 0, create ) as T;
        }
    }
}
