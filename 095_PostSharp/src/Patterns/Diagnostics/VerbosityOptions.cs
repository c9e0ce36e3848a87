namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Provides, for each logging role, a verbosity levels other than the default verbosity level.
    /// </summary>
    public struct VerbosityOptions
    {
        byte compressedLevel;

        /// <summary>
        /// Gets or sets the default verbosity level, used by any role for which other more specific verbosity levels
        /// are not provided. A <c>null</c> value means that no verbosity levels are provided, i.e. full logging
        /// will apply to all roles.
        /// </summary>
        public LogLevel? Default
        {
            get
            {
                int level = this.compressedLevel & 0x0f;
                if ( level == 0 )
                {
                    return null;
                }
                else
                {
                    return (LogLevel)( level - 1 );
                }
            }
            set
            {
                this.compressedLevel = (byte)( ( this.compressedLevel & 0xf0 ) | ( (int?)value + 1 ?? 0 ) );
            }
        }

        /// <summary>
        /// Gets or sets the verbosity levels of the <i>exception reporting</i> role.
        /// A <c>null</c> indicates that the verbosity level should be the same as the <see cref="Default"/> level.
        /// </summary>
        public LogLevel? Exception
        {
            get
            {
                int level = this.compressedLevel >> 4;
                if ( level == 0 )
                {
                    return null;
                }
                else
                {
                    return (LogLevel)( level - 1 );
                }
            }
            set
            {
                this.compressedLevel = (byte)( ( this.compressedLevel & 0x0f ) | ( ( (int?)value + 1 ?? 0 ) << 4 ) );
            }
        }
    }
}
