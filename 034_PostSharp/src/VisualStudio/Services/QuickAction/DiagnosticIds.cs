/*
 * Holds two diagnostic identifier constants and gathers them into one immutable array.
 */
#pragma warning disable

namespace PostSharp.VisualStudio.Services.QuickAction
{
    public static class DiagnosticIds
    {
        public const string COM002 = "COM002";
        public const string COM008 = "COM008";

        /// <summary>
        /// Any new identifier must be added here too to be included.
        /// </summary>
        public static readonly System.Collections.Immutable.ImmutableArray<string> All =
            System.Collections.Immutable.ImmutableArray.Create(COM002, COM008);
    }
}
#pragma warning restore
