/*
 * Adapts a SolutionOptionPane control to the COM IPropertyPage interface so it can be hosted as a
 * property page. The interface calls map onto the pane: Activate reparents its window, SetObjects
 * loads options, Show and Move lay it out, Apply saves, and Deactivate disposes it. Dirty state
 * flows from the pane's PropertiesChanged event through SetDirty to the page site's
 * OnStatusChange. The initializing flag mutes that flow while options are being loaded or saved.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using PostSharp.Settings;

using PostSharp.VisualStudio.ViewModel;
using OLE = Microsoft.VisualStudio.OLE.Interop;
using PostSharp.VisualStudio.View.Forms;
using Microsoft.VisualStudio;
using System.ComponentModel.Composition;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    internal abstract class SolutionOptionPage : IPropertyPage
    {
        private readonly SolutionOptionPane pane;
        /// <summary>
        /// True only around the pane's load and save calls, so that property changes raised by them
        /// do not mark the page dirty.
        /// </summary>
        private bool initializing;
        /// <summary>
        /// Last dirty state reported to the site; IsPageDirty answers S_OK when true and S_FALSE
        /// otherwise.
        /// </summary>
        private bool isDirty;
        [Reference] private IPropertyPageSite pageSite;


        void IPropertyPage.SetPageSite(IPropertyPageSite pPageSite)
        {
            this.pageSite = pPageSite;
        }

        void IPropertyPage.Deactivate()
        {
            this.pane.Dispose();
        }

        void IPropertyPage.GetPageInfo(PROPPAGEINFO[] pPageInfo)
        {
            if (pPageInfo != null && pPageInfo.Length > 0)
            {
                // cb is set to the struct size in both branches; the branches differ only in the
                // title they report.
                pPageInfo[0].cb = (uint)Marshal.SizeOf(typeof(PROPPAGEINFO));
                if (this.pane != null)
                {
                    pPageInfo[0].dwHelpContext = 0;
                    pPageInfo[0].pszHelpFile = null;
                    pPageInfo[0].pszDocString = null;
                    pPageInfo[0].pszTitle = this.pane.Title;
                    pPageInfo[0].SIZE.cx = 0;
                    pPageInfo[0].SIZE.cy = 0;
                }
                else
                {
                    pPageInfo[0].dwHelpContext = 0;
                    pPageInfo[0].pszHelpFile = null;
                    pPageInfo[0].pszDocString = null;
                    pPageInfo[0].pszTitle = "<Unknown>";
                    pPageInfo[0].SIZE.cx = 0;
                    pPageInfo[0].SIZE.cy = 0;
                }
            }
        }

        void IPropertyPage.SetObjects(uint cObjects, object[] ppunk)
        {
            // With no objects nothing is loaded and the dirty state is left unchanged.
            if (cObjects == 0)
            {
                return;
            }

            this.initializing = true;
            // The returned task is discarded, so initializing is cleared as soon as the call
            // returns.
            _ = this.pane.LoadOptionsAsync();
            this.initializing = false;

            this.SetDirty(false);
        }

        void IPropertyPage.Show(uint nCmdShow)
        {
            if (this.pane != null)
            {
                // Any nonzero show command shows the pane; zero hides it.
                if (nCmdShow != 0)
                {
                    this.pane.Show();
                }
                else
                {
                    this.pane.Hide();
                }
            }
        }

        void IPropertyPage.Move(RECT[] pRect)
        {
            if (this.pane != null && pRect != null && pRect.Length > 0)
            {
                var rect = pRect[0];
                pane.Location = new Point(rect.left, rect.top);
                // Width and height come from the rectangle's edges, e.g. left 10 and right 310
                // give a width of 300.
                pane.Size = new Size(rect.right - rect.left, rect.bottom - rect.top);
            }
        }

        int IPropertyPage.IsPageDirty()
        {
            return this.isDirty ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        int IPropertyPage.Apply()
        {
            if (this.pane != null)
            {
                // Guards against property changes raised by saving, which would otherwise mark the
                // page dirty again straight after Apply.
                this.initializing = true;
                this.pane.SaveOptions();
                this.initializing = false;

                this.SetDirty(false);
            }

            return VSConstants.S_OK;
        }

        void IPropertyPage.Help(string pszHelpDir)
        {
        }

        int IPropertyPage.TranslateAccelerator(MSG[] pMsg)
        {
            // Keyboard accelerators are passed to the site; with no site the message is reported
            // as handled.
            return this.pageSite != null ? this.pageSite.TranslateAccelerator(pMsg) : VSConstants.S_OK;
        }

        void IPropertyPage.Activate(IntPtr hWndParent, RECT[] pRect, int bModal)
        {
            // SetParent returns zero on failure, which is only traced, not thrown.
            if (this.pane != null &&
                Win32Methods.SetParent(this.pane.Handle, hWndParent) == IntPtr.Zero)
            {
                TraceUtility.TraceError("Cannot set the parent window of the PostSharp control.");
            }
        }

        private void SetDirty(bool dirty)
        {
            // Skips repeated notifications for an unchanged state and ignores changes raised while
            // loading or saving.
            if (dirty == this.isDirty || this.initializing)
            {
                return;
            }

            this.isDirty = dirty;
            if (this.pageSite != null)
            {
                // Marking dirty also sets the validate flag; clearing reports clean alone.
                this.pageSite.OnStatusChange((uint)(dirty ? (PROPPAGESTATUS.PROPPAGESTATUS_DIRTY | PROPPAGESTATUS.PROPPAGESTATUS_VALIDATE) : PROPPAGESTATUS.PROPPAGESTATUS_CLEAN));
            }
        }

        private void OnPanePropertiesChanged(object sender, EventArgs e)
        {
            this.SetDirty(true);
        }

        protected SolutionOptionPage(SolutionOptionPane pane)
        {
            this.pane = pane;
            // Subscribing here means every property change in the pane reaches SetDirty(true).
            this.pane.PropertiesChanged += OnPanePropertiesChanged;

            // Satisfy the composition.
            var componentModel = (IComponentModel)Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(SComponentModel));
            // Imports are satisfied once on both the page and its pane, using the global component
            // model service.
            componentModel.DefaultCompositionService.SatisfyImportsOnce(this);
            componentModel.DefaultCompositionService.SatisfyImportsOnce(pane);
        }

    }
}
