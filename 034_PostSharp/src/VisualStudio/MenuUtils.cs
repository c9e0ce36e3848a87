using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;

namespace PostSharp.VisualStudio
{
    /// <summary>
    /// Utilities methods to simplify creation of menu items.
    /// </summary>
    public static class MenuUtils
    {
        /// <summary>   Creates a menu command. </summary>
        /// <param name="commandSet"> Identifier for the command set. </param>
        /// <param name="commandID">  Identifier for the command. </param>
        /// <param name="handler">    The event handler. </param>
        /// <returns>   The new menu command. </returns>
        public static MenuCommand CreateMenuCommand( Guid commandSet, uint commandID, EventHandler handler )
        {
            CommandID menuCommandID = new CommandID( commandSet, (int) commandID );
            MenuCommand menuItem    = new MenuCommand( handler, menuCommandID );

            return menuItem;
        }

        /// <summary>   Creates a menu command. </summary>
        /// <param name="commandSet">   Identifier for the command set. </param>
        /// <param name="commandID">    Identifier for the command. </param>
        /// <param name="invokeHandler">    The event handler. </param>
        /// <param name="statusHandler">    The event handler. </param>
        /// <returns>   The new menu command. </returns>
        public static OleMenuCommand CreateMenuCommand( Guid commandSet, uint commandID, EventHandler invokeHandler, EventHandler statusHandler )
        {
            var menuCommandID = new CommandID( commandSet, (int) commandID );
            var menuCommand   = new OleMenuCommand( invokeHandler, null, statusHandler, menuCommandID );
            return menuCommand;
        }
    }
}
