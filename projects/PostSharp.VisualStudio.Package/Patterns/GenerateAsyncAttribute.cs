using System;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Marks an asynchronous method whose callers start it without awaiting it (034's Areas of Interest dialog starts
    /// its initialization from its constructor). In no part; written from that use. The weaver does not run on this
    /// extension: the mark changes nothing here.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method )]
    public sealed class GenerateAsyncAttribute : Attribute
    {
    }
}
