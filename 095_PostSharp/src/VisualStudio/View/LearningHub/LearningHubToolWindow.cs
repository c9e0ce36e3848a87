/*
 * Hosts a Windows Forms control in a Visual Studio tool window pane and passes visibility changes
 * on to it. The constructor creates the control, and the Window property hands it to the shell.
 * Initialize reports feature usage and registers a callback that satisfies this pane's imports
 * once it receives a composition service. Shell frame notifications are reduced to a visible or
 * hidden flag, and the control hears only when that flag changes.
 */
using System;
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;

namespace PostSharp.VisualStudio.View.LearningHub
{
    [Guid( "B3C6C6E7-B766-4170-8311-66F189D6A94B" )]
    [ThreadAffine]
    [Aggregatable]
    public class LearningHubToolWindow : ToolWindowPane, IVsWindowFrameNotify
    {
        [Reference]
        private LearningHubControl control;

        /// <summary>
        /// Last visibility passed to the control; it starts false, so the first shown event
        /// notifies the control.
        /// </summary>
        private bool isToolWindowVisible;

        public LearningHubToolWindow() : base( null )
        {
            this.BitmapResourceID = 308;
            this.BitmapIndex = 0;
            this.Caption = "PostSharp Learning Hub";
            this.control = new LearningHubControl();
        }

        public override IWin32Window Window
        {
            get { return this.control; }
        }

        protected override void Initialize()
        {
            MetricsUtilities.ReportFeatureUsage( "LearningHubToolWindow" );

            base.Initialize();

            // Imports are satisfied in the callback, which gets an ICompositionService, rather
            // than here.
            GlobalServiceProvider.AddInitializeAction( this.OnPackageInitialized );
        }

        private void OnPackageInitialized( ICompositionService compositionService )
        {
           compositionService.SatisfyImportsOnce( this );           
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );

            if (disposing && this.control != null)
            {
                this.control.Dispose();
                // Setting the field to null makes the null check skip the control on a second
                // Dispose.
                this.control = null;
            }
        }

        int IVsWindowFrameNotify.OnShow( int fShow )
        {
            bool newIsToolWindowVisible;
            switch ((__FRAMESHOW)fShow)
            {
                case __FRAMESHOW.FRAMESHOW_WinShown:
                case __FRAMESHOW.FRAMESHOW_TabActivated:
                case __FRAMESHOW.FRAMESHOW_WinMaximized:
                case __FRAMESHOW.FRAMESHOW_WinRestored:
                case __FRAMESHOW.FRAMESHOW_ActiveFrameChanged:
                    newIsToolWindowVisible = true;
                    break;
                case __FRAMESHOW.FRAMESHOW_WinHidden:
                case __FRAMESHOW.FRAMESHOW_TabDeactivated:
                case __FRAMESHOW.FRAMESHOW_WinMinimized:
                case __FRAMESHOW.FRAMESHOW_DestroyMultInst:
                    newIsToolWindowVisible = false;
                    break;

                // Other frame-show codes leave the flag and the control unchanged.
                default:
                    return VSConstants.S_OK;
            }


            // If WinShown is followed by TabActivated, both map to true, so only the first one
            // calls the control.
            if (newIsToolWindowVisible != this.isToolWindowVisible)
            {
                this.isToolWindowVisible = newIsToolWindowVisible;
                this.control.OnToolWindowShow( newIsToolWindowVisible );
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Move, size and dockable changes need no handling and only return S_OK.
        /// </summary>
        int IVsWindowFrameNotify.OnMove()
        {
            return VSConstants.S_OK;
        }

        int IVsWindowFrameNotify.OnSize()
        {
            return VSConstants.S_OK;
        }

        int IVsWindowFrameNotify.OnDockableChange( int fDockable )
        {
            return VSConstants.S_OK;
        }
    }
}
