/*
 * Builds Visual Studio menu commands from a command-set GUID and a numeric ID. The OleMenuCommand
 * overload also takes a status handler, which it passes to the command for query-status callbacks.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;

namespace PostSharp.VisualStudio
{
    public static class MenuUtils
    {
        public static MenuCommand CreateMenuCommand( Guid commandSet, uint commandID, EventHandler handler )
        {
            // The ID is cast from uint to int because CommandID takes an int.
            return new MenuCommand( handler, new CommandID( commandSet, (int) commandID) );
        }

        public static OleMenuCommand CreateMenuCommand( Guid commandSet, uint commandID, EventHandler invokeHandler, EventHandler statusHandler)
        {
            return new OleMenuCommand(invokeHandler, null, statusHandler, new CommandID(commandSet, (int)commandID));
        }
    }
}
