using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// State of a <see cref="QuickActionInstance"/>. State objects are
    /// thread-aware composites.
    /// </summary>
    [ReaderWriterSynchronized]
    public class QuickActionInstanceState
    {
    }
}
