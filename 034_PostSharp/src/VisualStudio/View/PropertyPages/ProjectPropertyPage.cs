/*
 * Hosts a Visual Studio project property page through the COM IPropertyPage contract by embedding
 * the given pane's window and forwarding the host's calls to it. The host supplies a site, passes
 * the selected objects to SetObjects, and then positions, shows, applies and deactivates the page.
 * The selected objects are wrapped in a PropertyStorage that the pane loads from and later saves
 * to. The pane's PropertiesChanged event sets a dirty flag, which is reported to the site; while a
 * load or save runs, the initializing flag blocks those reports.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    internal class ProjectPropertyPage : IPropertyPage
    {
        /// <summary>
        /// While true, SetDirty ignores every request, so changes the pane raises during a load or
        /// save are not treated as user edits.
        /// </summary>
        private bool initializing;
        private bool isDirty;
        [Reference]
        private readonly PropertyPane pane;
        [Reference]
        private IPropertyPageSite site;
        [Reference]
        private PropertyStorage propertyStorage;

        public ProjectPropertyPage(PropertyPane pane)
        {
            this.pane = pane;
            // Any property edit in the pane marks the page dirty and lets the host enable its
            // Apply command.
            this.pane.PropertiesChanged += this.OnPanePropertiesChanged;
        }

        private void OnPanePropertiesChanged(object sender, EventArgs e)
        {
            this.SetDirty(true);
        }

        #region IPropertyPage Members

        void IPropertyPage.Activate(IntPtr hWndParent, RECT[] pRect, int bModal)
        {
            MetricsUtilities.ReportFeatureUsage("ProjectPropertyPage");

            if (this.pane != null)
            {
                // SetParent returns zero on failure, which is only traced; the page still
                // activates.
                if (Win32Methods.SetParent(this.pane.Handle, hWndParent) == IntPtr.Zero)
                {
                    TraceUtility.TraceError("Cannot set the parent window of the PostSharp control.");
                }
            }
        }

        void IPropertyPage.Deactivate()
        {
            this.pane.Dispose();
        }

        void IPropertyPage.GetPageInfo(PROPPAGEINFO[] pPageInfo)
        {
            if (pPageInfo != null && pPageInfo.Length > 0)
            {
                // The cb field must hold the structure's own size.
                pPageInfo[0].cb = (uint)Marshal.SizeOf(typeof(PROPPAGEINFO));

                if (this.pane != null)
                {
                    pPageInfo[0].dwHelpContext = (uint)this.pane.HelpContext;
                    pPageInfo[0].pszHelpFile = this.pane.HelpFile;
                    pPageInfo[0].pszDocString = null;
                    pPageInfo[0].pszTitle = this.pane.Title;
                    // A zero size leaves the host to choose the page dimensions.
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
            // COM convention: S_OK (0) means dirty, S_FALSE (1) means clean.
            if (this.isDirty)
                return 0;
            else
                return 1;
        }

        void IPropertyPage.Move(RECT[] pRect)
        {
            if (this.pane != null && pRect != null && pRect.Length > 0)
            {
                RECT rect = pRect[0];
                this.pane.Location = new Point(rect.left, rect.top);
                // The RECT is given as edges. For example, left 10, top 20, right 310 and bottom
                // 220 become location (10,20) and size 300x200.
                this.pane.Size = new Size(rect.right - rect.left, rect.bottom - rect.top);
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
                // Zero is SW_HIDE; any other show command displays the pane.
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

        int IPropertyPage.TranslateAccelerator(MSG[] pMsg)
        {
            // With no site, 0 is returned.
            return ((this.site != null) ? this.site.TranslateAccelerator(pMsg) : 0);
        }

        int IPropertyPage.Apply()
        {
            if (this.isDirty)
            {
                if (this.pane != null)
                {
                    this.initializing = true;
                    // Blocks until the asynchronous save finishes, running it through Visual
                    // Studio's joinable task factory.
                    ThreadHelper.JoinableTaskFactory.Run(
                        () => this.pane.SavePropertiesAsync(this.propertyStorage).AsTask());
                    this.initializing = false;
                    // This runs after initializing is cleared, so the clean state actually takes
                    // effect and reaches the site.
                    this.SetDirty(false);
                }
            }
            return 0;
        }

        void IPropertyPage.SetObjects(uint cObjects, object[] ppunk)
        {
            // The returned ValueTask is not awaited, so this call returns before the storage is
            // created and the pane has loaded.
            this.SetObjectsAsync(cObjects, ppunk);
        }

        private async ValueTask SetObjectsAsync(uint cObjects, object[] ppunk)
        {
            // With no objects or a null array, nothing is loaded and the existing storage and
            // dirty state stay as they are.
            if (cObjects > 0 && ppunk != null)
            {
                propertyStorage = await PropertyStorage.CreateAsync(ppunk);
                this.initializing = true;
                await this.pane.LoadPropertiesAsync(this.propertyStorage);
                this.initializing = false;
                this.SetDirty(false);
            }
        }


        #endregion

        private void SetDirty(bool dirty)
        {
            // Calls that repeat the current state are ignored. For example, SetDirty(true) when
            // already dirty sends no second notification.
            if (dirty != this.isDirty && !this.initializing)
            {
                this.isDirty = dirty;
                if (this.site != null)
                {
                    this.site.OnStatusChange((uint)(dirty ? PROPPAGESTATUS.PROPPAGESTATUS_DIRTY : PROPPAGESTATUS.PROPPAGESTATUS_CLEAN));
                }
            }
        }
    }
}
