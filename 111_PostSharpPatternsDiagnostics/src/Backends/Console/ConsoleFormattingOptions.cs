#region Usings

using System;

#endregion

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    /// <summary>
    /// Console-specific <see cref="FormattingOptions"/>.
    /// </summary>
    public class ConsoleFormattingOptions : TextFormattingOptions
    {

        /// <summary>
        /// Initializes a new <see cref="ConsoleFormattingOptions"/>.
        /// </summary>
        public ConsoleFormattingOptions()
        {
            this.Delimiter = " | ";
            this.IncludeRole = true;
            this.IncludeExceptionDetails = true;
        }

        /// <summary>
        /// Gets a value indicating whether the message should include the <see cref="LoggingCategory.Role"/>.
        /// Default is <b>true</b>.
        /// </summary>
        public bool IncludeRole { get; set; }

        /// <summary>
        /// Gets or sets the width in characters of the column that contains the <see cref="LoggingCategory.Role"/>.
        /// </summary>
        public int RoleWidth { get; set; } = 6;
    }
}
