/*
 * Empty base class whose instances use PostSharp's reader-writer synchronization threading model.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [ReaderWriterSynchronized]
    public class QuickActionInstanceState
    {
        /// <summary>
        /// Protected, so only derived classes can create instances.
        /// </summary>
        protected QuickActionInstanceState()
        {
        }
    }
}
