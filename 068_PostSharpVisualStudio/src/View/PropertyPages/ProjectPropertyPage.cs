/*
 * Hosts a PropertyPane control as a COM property page for a project's settings. The host passes in
 * its page site and the selected objects; SetObjects wraps the objects in a PropertyStorage and
 * loads the pane from it, and Apply saves the pane back to that same storage. Change events from
 * the pane mark the page dirty, and the site is notified each time the dirty state flips.
 * Parenting, placement and visibility requests are forwarded to the pane.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using Win32Methods = Microsoft.VisualStudio.Win32Methods;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    internal class ProjectPropertyPage : IPropertyPage
    {
        /// <summary>
        /// Set to true initializing the UI, to avoid dirty flags to get set by events raised because of initialization.
        /// </summary>
        private bool initializing;
        /// <summary>
        /// Holds whether there are unsaved edits; it is changed only through SetDirty, so the
        /// site's view stays in step with it.
        /// </summary>
        private bool isDirty;
        [Reference]
        private readonly PropertyPane pane;
        [Reference]
        private IPropertyPageSite site;
        [Reference]
        private PropertyStorage propertyStorage;

        protected ProjectPropertyPage(PropertyPane pane)
        {
            this.pane = pane;
            // From here on, every edit raised by the pane goes through SetDirty, which ignores it
            // while the initializing flag is set.
            this.pane.PropertiesChanged += this.OnPanePropertiesChanged;
        }

        private void OnPanePropertiesChanged(object sender, EventArgs e)
        {
            this.SetDirty(true);
        }

        void IPropertyPage.Activate(IntPtr hWndParent, RECT[] pRect, int bModal)
        {
            MetricsUtilities.ReportFeatureUsage("ProjectPropertyPage");

            if (this.pane != null)
            {
                // SetParent returns zero when it fails; the failure is only traced and activation
                // goes on.
                if (Win32Methods.SetParent(this.pane.Handle, hWndParent) == IntPtr.Zero)
                    TraceUtility.TraceError("Cannot set the parent window of the PostSharp control.");
            }
        }

        void IPropertyPage.Deactivate()
        {
            this.pane.Dispose();
        }

        void IPropertyPage.GetPageInfo(PROPPAGEINFO[] pPageInfo)
        {
            if (pPageInfo != null && pPageInfo.Length != 0)
            {
                // The cb field receives the structure's unmanaged size.
                pPageInfo[0].cb = (uint) Marshal.SizeOf(typeof (PROPPAGEINFO));

                if (this.pane != null)
                {
                    pPageInfo[0].dwHelpContext = (uint) this.pane.HelpContext;
                    pPageInfo[0].pszHelpFile = this.pane.HelpFile;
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

        void IPropertyPage.Help(string pszHelpDir)
        {
        }

        int IPropertyPage.IsPageDirty()
        {
            // COM convention: S_OK (0) means the page is dirty and S_FALSE (1) means it is clean.
            return this.isDirty ? 0 : 1;
        }

        void IPropertyPage.Move(RECT[] pRect)
        {
            if (this.pane != null && pRect != null && pRect.Length != 0)
            {
                RECT r = pRect[0];
                this.pane.Location = new Point(r.left, r.top);
                // Width and height come from the rectangle's corners, e.g. left 10 and right 410
                // give a width of 400.
                this.pane.Size = new Size(r.right - r.left, r.bottom - r.top);
            }
        }

        void IPropertyPage.SetPageSite(IPropertyPageSite pPageSite)
        {
            this.site = pPageSite;
        }

        void IPropertyPage.Show(uint nCmdShow)
        {
            if (this.pane != null)
            {
                // Zero is SW_HIDE; any other show command makes the pane visible.
                if (nCmdShow != 0)
                    this.pane.Show();
                else
                    this.pane.Hide();
            }
        }

        int IPropertyPage.TranslateAccelerator(MSG[] pMsg)
        {
            // With no site set yet, the message is reported as S_OK without being forwarded.
            return this.site?.TranslateAccelerator(pMsg) ?? VSConstants.S_OK;
        }

        int IPropertyPage.Apply()
        {
            if (this.pane != null)
            {
                // The flag stops change events raised during saving from marking the page dirty.
                // It is cleared before SetDirty(false) because SetDirty ignores calls while the
                // flag is set.
                this.initializing = true;
                this.pane.SaveProperties(this.propertyStorage);
                this.initializing = false;
                this.SetDirty(false);
            }
            return VSConstants.S_OK;
        }

        void IPropertyPage.SetObjects(uint cObjects, object[] ppunk)
        {
            if (cObjects > 0 && ppunk != null)
            {
                // When no objects are given, this branch is skipped, so the previous storage and
                // the pane's contents stay as they were.
                this.propertyStorage = new PropertyStorage(ppunk);

                this.initializing = true;
                this.pane.LoadProperties(this.propertyStorage);
                this.initializing = false;

                this.SetDirty(false);
            }
        }

        private void SetDirty(bool dirty)
        {
            // An unchanged state returns early, so the site hears only real transitions. While
            // initializing, every call is dropped, including clears.
            if (dirty == this.isDirty || this.initializing)
                return;
            // Dirty notifies Dirty together with Validate, while clean sends only Clean.
            this.isDirty = dirty;

            // Inform the site that we're either dirty or not
            this.site?.OnStatusChange(dirty ? (uint) (PropPageStatus.Dirty | PropPageStatus.Validate) : (uint) PropPageStatus.Clean);
        }
    }
}
