using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;

namespace PostSharp.VisualStudio
{
    public static class MenuUtils
    {
        #region Public Methods

        /// <summary>
        /// Creates a menu command using a command set and a command identifier
        /// </summary>
        /// <param name="commandSet">GUID for the command set</param>
        /// <param name="commandID">CommandID for the menu command</param>
        /// <param name="handler">Menu command event handler</param>
        /// <returns>A new <see cref="MenuCommand"/> instance</returns>
        public static MenuCommand CreateMenuCommand(Guid commandSet, uint commandID, EventHandler handler)
        {
            // The cast keeps the bit pattern in an unchecked context; for example 0x80000000
            // becomes -2147483648.
            return new MenuCommand(handler, new CommandID(commandSet, (int) commandID));
        }

        /// <summary>
        /// Creates an OLE menu command using a command set and a command identifier
        /// </summary>
        /// <param name="commandSet">GUID for the command set</param>
        /// <param name="commandID">CommandID for the menu command</param>
        /// <param name="invokeHandler">Menu command event handler</param>
        /// <param name="statusHandler">Menu command Event handler for checking the status of the command</param>
        /// <returns>A new <see cref="OleMenuCommand"/> instance</returns>
        public static OleMenuCommand CreateMenuCommand(Guid commandSet, uint commandID, EventHandler invokeHandler, EventHandler statusHandler)
        {
            // No change handler is passed. The status handler runs before the command is
            // displayed, so it can set visibility and enabled state.
            return new OleMenuCommand(invokeHandler, null, statusHandler, new CommandID(commandSet, (int) commandID));
        }

        #endregion
    }
}
