namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    /// <summary>
    /// Holds console formatting settings, overriding two text-backend defaults and choosing the
    /// Classic theme unless another is assigned.
    /// </summary>
    public class ConsoleLoggingBackendOptions : TextLoggingBackendOptions
    {

        public ConsoleLoggingBackendOptions()
        {
            // These two assignments replace the base defaults for console output: fields are split
            // by " | " and exception details are shown.
            this.Delimiter = " | ";
            this.IncludeExceptionDetails = true;
        }

        public string Prefix { get; set; }

        public bool PreferSystemColors { get; set; }

        public bool IncludeRole { get; set; } = true;

        public bool IncludeLevel { get; set; } = true;

        public bool IncludeTimestamp { get; set; }

        public string TimestampFormat { get; set; }

        public int RoleWidth { get; set; } = 6;

        public IConsoleTheme Theme { get; set; } = ConsoleThemes.Classic;
    }
}
