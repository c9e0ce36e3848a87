namespace PostSharp.Compiler.Client
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Build information constants.
    /// </summary>
    internal static class BuildInfo
    {
        /// <summary>
        /// Version string.
        /// </summary>
        public const string VersionString = "4.3.17.0";

        /// <summary>
        /// Hash of the commit or "Local Build" when running out of VS.
        /// </summary>
        public const string Commit = "f5e0bb7";

        /// <summary>
        /// Version suffix (-rc1, -alpha4, etc.).
        /// </summary>
        public const string Maturity = "";

        /// <summary>
        /// Build configuration ("Debug" or "Release").
        /// </summary>
        public const string Build = "Release";

        /// <summary>
        /// Target platform.
        /// </summary>
        public const string Platform = ".NETFramework";

        /// <summary>
        /// Gets the date of the build.
        /// </summary>
        public static DateTime BuildDate
        {
            get
            {
                return DateTime.ParseExact( "2016-08-19", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None );
            }
        }
    }
}
