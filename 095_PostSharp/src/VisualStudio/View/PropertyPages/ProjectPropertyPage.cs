/*
 * Embeds a Windows Forms pane in a host window through the COM IPropertyPage interface. Activate
 * sets the host window as the pane's parent, Move and Show position and toggle it, and GetPageInfo
 * reports the pane's title and help details. SetObjects wraps the host's objects in a
 * PropertyStorage and loads the pane from it, and Apply saves the pane back into that same
 * storage, so SetObjects must run before Apply. The pane's PropertiesChanged event and the load
 * and save steps all report dirty state through SetDirty, which tells the site stored by
 * SetPageSite.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.OLE.Interop;
using PostSharp.Aspects;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Settings.Ceip;
using PostSharp.Settings;
using Microsoft.VisualStudio;
using Win32 = Microsoft.VisualStudio.Win32Methods;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;


namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    class ProjectPropertyPage : IPropertyPage
    {
        /// <summary>
        /// True only while LoadProperties or SaveProperties runs, so that PropertiesChanged events
        /// raised during them do not mark the page dirty.
        /// </summary>
        bool initializing;
        private bool isDirty;

        [Reference]
        private readonly PropertyPane pane;

        [Reference]
        private IPropertyPageSite site;

        [Reference]
        private PropertyStorage propertyStorage;

        protected ProjectPropertyPage(PropertyPane pane, ConstructorDepth __depth)
        {
            this.pane = pane;
            // Any property change reported by the pane marks the page dirty and, through SetDirty,
            // notifies the site.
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
                // SetParent returns zero on failure; the error is only traced and activation
                // continues with the pane unparented.
                if (Win32.SetParent(this.pane.Handle, hWndParent) == IntPtr.Zero)
                {
                    TraceUtility.TraceError("Cannot set the parent window of the PostSharp control.");
                }
            }
        }

        void IPropertyPage.Deactivate()
        {
            // Disposes the pane that was passed to the constructor.
            this.pane.Dispose();
        }

        void IPropertyPage.GetPageInfo(PROPPAGEINFO[] pPageInfo)
        {
            if ((pPageInfo != null && pPageInfo.Length > 0))
            {
                // The cb field must hold the structure's own size, as the COM convention for
                // size-prefixed structures requires.
                pPageInfo[0].cb = ((uint)(Marshal.SizeOf(typeof(PROPPAGEINFO))));

                if (this.pane != null)
                {
                    pPageInfo[0].dwHelpContext = ((uint)(this.pane.HelpContext));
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

        /// <summary>
        /// The host reads S_FALSE as clean and S_OK as dirty.
        /// </summary>
        int IPropertyPage.IsPageDirty()
        {
            if (!this.isDirty)
            {
                return ((int)(VSConstants.S_FALSE));
            }

            return ((int)(VSConstants.S_OK));
        }

        void IPropertyPage.Move(RECT[] pRect)
        {
            if (((this.pane != null) && (pRect != null)) &&
                (pRect.Length > 0))
            {
                // Converts edge coordinates to location and size, e.g. left 10, top 20, right 410,
                // bottom 320 gives location (10,20) and size 400x300.
                RECT bounds = pRect[0];
                this.pane.Location = new Point(bounds.left, bounds.top);
                this.pane.Size = new Size((bounds.right - bounds.left), (bounds.bottom - bounds.top));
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
                // Zero is SW_HIDE, and any other show command displays the pane.
                if ((nCmdShow != 0))
                {
                    this.pane.Show();
                }
                else
                {
                    this.pane.Hide();
                }
            }
        }

        /// <summary>
        /// Lets the site process keystrokes first; with no site yet, S_OK is returned.
        /// </summary>
        int IPropertyPage.TranslateAccelerator(MSG[] pMsg)
        {
            if (this.site != null)
            {
                return this.site.TranslateAccelerator(pMsg);
            }
            else
            {
                return VSConstants.S_OK;
            }
        }

        int IPropertyPage.Apply()
        {
            if (this.pane != null)
            {
                // The flag wraps the save so changes raised while saving are ignored; it is reset
                // before SetDirty(false), otherwise that call would be skipped and the site never
                // told the page is clean.
                this.initializing = true;
                this.pane.SaveProperties(this.propertyStorage);
                this.initializing = false;
                this.SetDirty(false);
            }

            return VSConstants.S_OK;
        }

        void IPropertyPage.SetObjects(uint cObjects, Object[] ppunk)
        {
            // A zero count or null array leaves the previous storage and pane values unchanged.
            if (((cObjects != 0) &&
                        (ppunk != null)))
            {
                this.propertyStorage = new PropertyStorage(ppunk);
                this.initializing = true;
                this.pane.LoadProperties(this.propertyStorage);
                this.initializing = false;
                this.SetDirty(false);
            }
        }

        private void SetDirty(bool dirty)
        {
            // Skips redundant and load/save-time updates: with isDirty false, SetDirty(false)
            // sends nothing, while SetDirty(true) outside a load sets the flag and sends Dirty
            // once.
            if ((dirty == this.isDirty || this.initializing))
            {
                return;
            }

            this.isDirty = dirty;

            if (this.site != null)
            {
                this.site.OnStatusChange(((uint)((dirty ? PropPageStatus.Dirty : PropPageStatus.Clean))));
            }
        }
    }
}
