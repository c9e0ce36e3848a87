/*
 * Holds fixed build metadata as constants, plus a build date that is parsed again on every access.
 */
using System;
using System.Globalization;

namespace PostSharp.Compiler.Client
{
    static class BuildInfo
    {
        public const string VersionString = "6.1.7.0";
        public const string Commit = "b0be3af";
        public const string Maturity = "preview";
        public const string Build = "Release";
		/// <summary>
		/// An exact format with invariant culture makes the parse independent of the machine's
		/// locale.
		/// </summary>
		public static DateTime BuildDate => DateTime.ParseExact("2018-10-31","yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None);
    }
}
