/*
 * Exposes Visual Studio shell operations through IIdeService. MEF exports it and builds it with
 * the shell's service provider, which is its only state. Context menus and package checks query
 * that provider, while option pages go to the package instance.
 */
using System.ComponentModel.Composition;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package
{
    [Immutable]
    [Export( typeof(IIdeService) )]
    internal class IdeService : IIdeService
    {
        /// <summary>
        /// Set once by the constructor; ServiceProvider returns it unchanged.
        /// </summary>
        [Reference] private readonly SVsServiceProvider serviceProvider;

        // ReSharper disable once UnusedMember.Global
        [ImportingConstructor]
        public IdeService( SVsServiceProvider serviceProvider )
        {
            this.serviceProvider = serviceProvider;
        }

        public void ShowContextMenu( ContextMenuId contextMenuID, Point position )
        {
            uint _cmdID;
            // Every menu except the aspect browser lower pane falls back to command ID 4098 in the
            // package command set.
            switch (contextMenuID)
            {
                case ContextMenuId.AspectBrowserLowerPane:
                    _cmdID = 4101;
                    break;

                default:
                    _cmdID = 4098;
                    break;
            }

            // If the service is not an IVsUIShell, the as-cast yields null and no menu appears,
            // without an error.
            var uiShell = this.serviceProvider.GetServiceChecked( typeof(SVsUIShell) ) as IVsUIShell;

            if (uiShell != null)
            {
                // POINTS holds 16-bit shorts, so the coordinates are narrowed.
                POINTS[] _points = {new POINTS {x = (short) position.X, y = (short) position.Y}};
                uiShell.ShowContextMenu( 0, ref GuidList.guidAspectPackageCmdSet, (int) _cmdID, _points, null );
            }
        }

        public void ShowOptionPage( System.Type type )
        {
            PostSharpPackage.Instance.ShowOptionPage( type );
        }

        public bool IsPackageInstalled( System.Guid guid )
        {
            int isInstalled;
            // A failing HRESULT becomes an exception, and any nonzero flag counts as installed.
            Marshal.ThrowExceptionForHR( (((IVsShell) this.ServiceProvider.GetService( typeof( SVsShell ) )).IsPackageInstalled( ref guid, out isInstalled ) ) );
            return isInstalled != 0;
        }

        public System.IServiceProvider ServiceProvider
        {
            get { return this.serviceProvider; }
        }
    }
}
