/*
 * Hosts the Learning Hub control in a Visual Studio tool window and relays the frame's show and
 * hide notifications to it. The constructor builds the control and sets it as the pane's content.
 * Initialize records feature usage. OnShow turns frame codes into a visible or hidden flag and
 * forwards only changes.
 */
using PostSharp.Settings.Ceip;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using IVsWindowFrameNotify = Microsoft.VisualStudio.Shell.Interop.IVsWindowFrameNotify;

namespace PostSharp.VisualStudio.View.LearningHub
{
    [Guid("B3C6C6E7-B766-4170-8311-66F189D6A94B")]
    [ThreadAffine]
    public class LearningHubToolWindow : ToolWindowPane, IVsWindowFrameNotify
    {
        /// <summary>
        /// Created once in the constructor and released in Dispose when disposing is true.
        /// </summary>
        [Reference] private LearningHubControl control;

        /// <summary>
        /// Starts false, so the first notification that counts as shown is forwarded to the
        /// control.
        /// </summary>
        private bool isToolWindowVisible;

        protected override void Initialize()
        {
            MetricsUtilities.ReportFeatureUsage(nameof(LearningHubToolWindow));
            base.Initialize();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && this.control != null)
            {
                this.control.Dispose();
                this.control = null;
            }
        }

        int IVsWindowFrameNotify.OnShow(int fShow)
        {
            bool isVisible;
            // Codes 1, 2, 4, 6 and 12 count as shown and 0, 3, 5 and 7 as hidden.
            switch (fShow)
            {
                case 1:
                case 2:
                case 4:
                case 6:
                case 12:
                    isVisible = true;
                    break;
                case 0:
                case 3:
                case 5:
                case 7:
                    isVisible = false;
                    break;
                default:
                    // Any other code returns 0 and leaves the stored flag unchanged.
                    return 0;
            }

            // With codes 1 and then 4, OnToolWindowShow(true) is called only once.
            if (isVisible != this.isToolWindowVisible)
            {
                this.isToolWindowVisible = isVisible;
                this.control.OnToolWindowShow(isVisible);
            }

            return 0;
        }

        /// <summary>
        /// Moves, resizes and docking changes are acknowledged with 0 and otherwise ignored.
        /// </summary>
        int IVsWindowFrameNotify.OnMove()
        {
            return 0;
        }

        int IVsWindowFrameNotify.OnSize()
        {
            return 0;
        }

        int IVsWindowFrameNotify.OnDockableChange(int fDockable)
        {
            return 0;
        }

        public LearningHubToolWindow() : base(null)
        {
            // ReSharper disable once RedundantBaseQualifier
            base.BitmapResourceID = 308;

            // ReSharper disable once RedundantBaseQualifier
            base.BitmapIndex = 0;

            this.Caption = "PostSharp Learning Hub";

            this.control = new LearningHubControl();
            this.Content = this.control;
        }
    }
}
