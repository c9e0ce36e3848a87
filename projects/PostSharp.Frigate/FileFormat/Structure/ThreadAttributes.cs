using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// Properties of a thread (<see cref="ThreadRecord.ThreadAttributes"/>).
    /// </summary>
    [Flags]
    public enum ThreadAttributes : short
    {
        None = 0,
        Background = 1,
        ThreadPool = 2,
        STA = 4,
        MTA = 8
    }
}
