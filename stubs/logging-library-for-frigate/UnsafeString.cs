// Stands in for the logging library's UnsafeString (PostSharp.Patterns.Formatters) until the logging library
// builds; the log-file project then references it and drops this folder. Members: those the log-file code calls.
using System;

namespace PostSharp.Patterns.Formatters
{
    /// <summary>
    /// A string held in an unmanaged (pinned) buffer of UTF-16 characters, followed by a null character.
    /// </summary>
    internal sealed class UnsafeString
    {
        public UnsafeString( IntPtr buffer, int length )
        {
            this.Buffer = buffer;
            this.Length = length;
        }

        public IntPtr Buffer { get; }

        public int Length { get; }

        public override unsafe string ToString() => new string( (char*) this.Buffer, 0, this.Length );
    }
}
