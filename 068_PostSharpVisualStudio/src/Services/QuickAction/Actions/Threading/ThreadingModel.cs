/*
 * Four threading models, with None as the default (zero) value.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    public enum ThreadingModel
    {
        None,
        Actor,
        ReaderWriterSynchronized,
        ThreadUnsafe
    }
}
