/*
 * A TextWriter that sends every write to the attached debugger's output through Debugger.Log, with
 * level 0 and no category; other Write overloads reach Debugger.Log through these three overrides.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

internal class DebugLogWriter : TextWriter
{

    public DebugLogWriter()
    {
    }
        
    public override Encoding Encoding
    {
        // UTF-8 is only reported here; the text itself goes to the debugger as strings.
        get { return Encoding.UTF8; }
    }
        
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
