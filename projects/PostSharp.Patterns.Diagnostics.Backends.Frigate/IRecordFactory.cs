// The interface that 113's FrigateThreadContext declares it implements, which no part holds and nothing calls
// through: it marks the context that writes the records of its thread to the file.
namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    internal interface IRecordFactory
    {
    }
}
