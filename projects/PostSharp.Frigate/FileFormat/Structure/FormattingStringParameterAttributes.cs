using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// Attributes of a parameter of a <see cref="FormattingStringRecord"/>.
    /// </summary>
    [Flags]
    public enum FormattingStringParameterAttributes : byte
    {
        Default = 0,

        /// <summary>
        /// The value is quoted when the string is formatted.
        /// </summary>
        Quote = 1,

        /// <summary>
        /// The parameter has a semantic kind (<see cref="FormattingStringParameterInfo.Kind"/>).
        /// </summary>
        Semantic = 2
    }
}
