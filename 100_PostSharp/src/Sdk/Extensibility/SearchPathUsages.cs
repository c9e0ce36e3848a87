using System;

namespace PostSharp.Sdk.Extensibility
{
    [Flags]
    public enum SearchPathUsages
    {
        /// <summary>
        /// Do not combine this value with <see cref="SearchPathUsages.Assembly"/> or <see cref="SearchPathUsages.PlugIn"/>.
        /// This value is useful for look-up, not for adding paths.
        /// </summary>
        None = 0,
        Assembly = 1,
        PlugIn = 2,
        /// <summary>
        /// Equals Assembly | PlugIn, since 1 | 2 = 3.
        /// </summary>
        All = 3
    }
}
