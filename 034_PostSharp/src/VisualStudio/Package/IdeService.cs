/*
 * Carries out IDE requests for the package. It shows one of the package command set's context
 * menus at a screen point, opens an option page through the package singleton, and asks the shell
 * whether a package identified by a GUID is installed. Both Visual Studio shell services are held
 * as asynchronously resolved references and awaited on each call, which lets callers pass a
 * cancellation token.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Locator;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PostSharp.VisualStudio.Package
{
    [ThreadAffine]
    partial class IdeService : IThreadAffineService, IIdeService
    {
        [Reference]
        [NonSerialized]
        [Child]
        private AsyncRef<IVsUIShell> uiShell;

        [Reference]
        [NonSerialized]
        [Child]
        private AsyncRef<IVsShell> shell;

        public async ValueTask ShowContextMenuAsync( ContextMenuId contextMenuID, Point position, CancellationToken cancellationToken )
        {
            uint commandId;
            // Only the lower pane of the aspect browser gets its own menu ID; every other menu ID
            // falls back to the second value.
            if ( contextMenuID == ContextMenuId.AspectBrowserLowerPane )
            {
                commandId = 4101;
            }
            else
            {
                commandId = 4098;
            }

            // Convert the coordinates to the right system.
            POINTS[] p = new POINTS[1];
            // The cast to short truncates toward zero, so 120.7 becomes 120.
            p[0].x = (short) position.X;
            p[0].y = (short) position.Y;

            // Ask Visual Studio to show the menu.
            var uiShell = await this.uiShell.GetValueAsync( cancellationToken );
            // The menu is looked up in the package's command set GUID by the chosen ID, and no
            // command target is passed.
            uiShell.ShowContextMenu( 0, ref GuidList.guidAspectPackageCmdSet, (int) commandId, p, (IOleCommandTarget) null );
        }

        public void ShowOptionPage( Type type )
        {
            PostSharpPackage.Instance.ShowOptionPage( type );
        }

        public async ValueTask<bool> IsPackageInstalledAsync( Guid guid, CancellationToken cancellationToken )
        {
            var shell = await this.shell.GetValueAsync( cancellationToken );

            // A failing HRESULT is turned into an exception here, so the flag below is read only
            // after a successful call.
            Marshal.ThrowExceptionForHR( shell.IsPackageInstalled( ref guid, out var installed ) );

            // Any nonzero flag counts as installed.
            return installed != 0;

        }
    }
}
