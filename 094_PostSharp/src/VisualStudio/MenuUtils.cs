/*
 * Builds Visual Studio menu command objects from a command-set GUID and a numeric command ID. The
 * second overload also attaches a handler that runs before the menu queries the command's status.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.VisualStudio.ErrorList;
using PostSharp.VisualStudio.Explorer;
using PostSharp.VisualStudio.Explorer.Tools;
using PostSharp.VisualStudio.Registry;
using PostSharp.VisualStudio.Sdk;
using PostSharp.VisualStudio.Sdk.Globalization;
using PostSharp.VisualStudio.Trace;
using PostSharp.VisualStudio.View.Options;
using PostSharp.VisualStudio.View.WebBrowserForWinFormViews;
using Resx = PostSharp.VisualStudio.Sdk.Resources.Resources;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Runtime.CompilerServices;


namespace PostSharp.VisualStudio
{
  public static class MenuUtils
  {
    public static MenuCommand CreateMenuCommand( Guid commandSet, uint commandID, EventHandler handler )
    {
      // The unsigned ID is cast to int unchecked, so values above int.MaxValue wrap; for example,
      // 0x80000000 becomes int.MinValue.
      return new MenuCommand( handler, new CommandID( commandSet, (int) commandID ) );
    }

    public static OleMenuCommand CreateMenuCommand( Guid commandSet, uint commandID, EventHandler invokeHandler,
                                                    EventHandler statusHandler )
    {
      // The null fills the change-handler slot. The status handler is raised before the command is
      // shown, so it can set visibility or enabled state.
      return new OleMenuCommand( invokeHandler, null, statusHandler, new CommandID( commandSet, (int) commandID ) );
    }
  }
}
