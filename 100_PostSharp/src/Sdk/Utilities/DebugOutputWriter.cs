using System.Diagnostics;
using System.IO;
using System.Text;

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// A writer that is useful for logging, it directs anything received to the debugger output.
    /// </summary>
    internal class DebugOutputWriter : TextWriter
    {
        public DebugOutputWriter()
        {
        }

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char[] buffer, int index, int count)
        {
            Debugger.Log(0, null, new string(buffer, index, count));
        }

        public override void Write(char value)
        {
            Debugger.Log(0, null, new string(value, 1));
        }

        public override void Write(string value)
        {
            Debugger.Log(0, null, value);
        }
    }
}
