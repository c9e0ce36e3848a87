#region

using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;

#endregion

namespace PostSharp.VisualStudio
{
    /// <summary>
    /// Helper methods for handling menus.
    /// </summary>
    public static class MenuUtils
    {
        /// <summary>
        /// Creates a command that is not shown in statusbar and does not provide feedback
        /// on intialization or status change (for example complex dynamic menu items).
        /// </summary>
        /// <param name="commandSet">The globally unique identifier of the command set to which the command belongs.</param>
        /// <param name="commandID">The command identifier.</param>
        /// <param name="handler">The handler invoked when the menu item is invoked.</param>
        /// <returns>A <see cref="MenuCommand"/> that can be added to an <see cref="IMenuCommandService"/>.</returns>
        public static MenuCommand CreateMenuCommand(Guid commandSet, uint commandID, EventHandler handler)
        {
            return new MenuCommand(handler, new CommandID(commandSet, (int)commandID));
        }

        /// <summary>
        /// Creates a command that is not shown in statusbar and does not provide feedback
        /// on intialization or status change (for example complex dynamic menu items).
        /// </summary>
        /// <param name="commandSet">The globally unique identifier of the command set to which the command belongs.</param>
        /// <param name="commandID">The command identifier.</param>
        /// <param name="invokeHandler">The handler invoked when the menu item is invoked.</param>
        /// <param name="statusHandler">The handler invokes to calculate item dynamic properties.</param>
        /// <returns>A <see cref="OleMenuCommand"/> that can be added to an <see cref="IMenuCommandService"/>.</returns>
        public static OleMenuCommand CreateMenuCommand(
            Guid commandSet,
            uint commandID,
            EventHandler invokeHandler,
            EventHandler statusHandler)
        {
            return new OleMenuCommand(invokeHandler, null, statusHandler, new CommandID(commandSet, (int)commandID));
        }
    }
}
