/*
 * Builds Visual Studio menu command objects from a command set GUID and a numeric ID, which
 * together form the command's CommandID.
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
            CommandID newCommandID = new CommandID( commandSet, (int) commandID );
            // A plain MenuCommand gets no status callback, so its visible and enabled state stays
            // as the caller sets it.
            MenuCommand command = new MenuCommand( handler, newCommandID );

            return command;
        }
        
        public static OleMenuCommand CreateMenuCommand( Guid commandSet, uint commandID, EventHandler invokeHandler, EventHandler statusHandler )
        {
            CommandID newCommandID = new CommandID( commandSet, (int) commandID );
            // The null fills the change-handler slot; statusHandler becomes the BeforeQueryStatus
            // handler, letting callers update the command's state before the menu shows.
            OleMenuCommand command = new OleMenuCommand( invokeHandler, null, statusHandler, newCommandID );

            return command;
        }
    }
}
