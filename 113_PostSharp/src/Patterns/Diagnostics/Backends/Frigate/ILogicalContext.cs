using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    /// <summary>
    /// Tags contexts that have a Frigate logical structure.
    /// </summary>
    internal interface ILogicalContext
    {
        void AppendChild(ActivityAddress address);

        ActivityAddress Activity { get; }

        ActivityAddress LogicalActivity { get; }
    }
}
