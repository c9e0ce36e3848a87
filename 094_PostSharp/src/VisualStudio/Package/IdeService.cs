/*
 * Exports, through MEF, an IDE service that wraps the Visual Studio service provider passed to its
 * constructor. It shows the package's context menus at a screen point, opens option pages through
 * the package instance, and asks the shell whether a package is installed.
 */
using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package
{
    [Export( typeof ( IIdeService ) )]
    [Immutable]
    internal class IdeService : IIdeService
    {
        [Reference]
        private readonly SVsServiceProvider serviceProvider;

        [ImportingConstructor]
        public IdeService( SVsServiceProvider serviceProvider )
        {
            this.serviceProvider = serviceProvider;
        }

        public void ShowContextMenu( ContextMenuId contextMenuID, Point position )
        {
            uint menuId;

            // Only the aspect browser's lower pane has its own menu id, and every other context
            // menu id maps to 4098.
            switch ( contextMenuID )
            {
                case ContextMenuId.AspectBrowserLowerPane:
                    menuId = 4101;
                    break;

                default:
                    menuId = 4098;
                    break;
            }


            var shell = this.serviceProvider.GetServiceChecked( typeof ( SVsUIShell ) ) as IVsUIShell;

            // If the UI shell service cannot be obtained as IVsUIShell, no menu is shown.
            if ( shell != null )
            {
                POINTS[] pnts = new POINTS[1];

                // POINTS stores 16-bit coordinates, so the position is cast to short.
                pnts[0].x = (short) position.X;
                pnts[0].y = (short) position.Y;

                shell.ShowContextMenu( 0, ref GuidList.guidAspectPackageCmdSet, (int) menuId, pnts, (IOleCommandTarget) null );
            }
        }

        public void ShowOptionPage(Type type)
        {
            PostSharpPackage.Instance.ShowOptionPage(type);
        }

        public bool IsPackageInstalled(Guid guid)
        {
            int isInstalled;
            // A failing HRESULT from IsPackageInstalled is thrown as an exception, and otherwise a
            // nonzero out value means the package is installed.
            Marshal.ThrowExceptionForHR(((IVsShell)this.ServiceProvider.GetService(typeof(SVsShell))).IsPackageInstalled(ref guid, out isInstalled));
            return isInstalled != 0;
        }

        public System.IServiceProvider ServiceProvider
        {
            get { return this.serviceProvider; }
        }
    }
}
