/*
 * Empty base type for quick-action state, whose [ReaderWriterSynchronized] threading model guards
 * instance access with a reader-writer lock.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction
{
  [ReaderWriterSynchronized]
  public class QuickActionInstanceState
  {
  }
}
