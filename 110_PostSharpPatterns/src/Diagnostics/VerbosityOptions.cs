namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// See <see cref="ILogBuilder.Verbosity"/>.
    /// </summary>
    public struct VerbosityOptions
    {
        private byte compressedLevel;

        /// <summary>
        /// Gets or sets the verbosity of all log entries
        /// whose verbosity is not explicitly specified.
        /// </summary>
        public LogLevel? Default
        {
            get
            {
                int level = this.compressedLevel & 0xf;

                if (level == 0)
                    return null;
                else
                    return (LogLevel)(level - 1);
            }

            set
            {
                this.compressedLevel = (byte)((this.compressedLevel & 0xf0) | (value.HasValue ? (int)value.Value + 1 : 0));
            }
        }

        /// <summary>
        /// Gets or sets the verbosity of messages of exceptions.
        /// </summary>
        public LogLevel? Exception
        {
            get
            {
                int level = this.compressedLevel >> 4;

                if (level == 0)
                    return null;
                else
                    return (LogLevel)(level - 1);
            }

            set
            {
                this.compressedLevel = (byte)((this.compressedLevel & 0xf) | (value.HasValue ? (int)value.Value + 1 : 0) << 4);
            }

        }
    }
}
