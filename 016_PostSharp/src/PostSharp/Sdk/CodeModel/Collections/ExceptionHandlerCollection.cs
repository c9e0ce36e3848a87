/*
 * Holds exception handlers in a LinkedList, so it keeps their order and the list's node
 * operations. Its debugger attributes show Count and list the items through a proxy.
 */
namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// A collection of <see cref="ExceptionHandler"/>.
    /// </summary>
    [System.Diagnostics.DebuggerTypeProxy( typeof( Sdk.Collections.CollectionDebuggerTypeProxy ) )]
    [System.Diagnostics.DebuggerDisplay( "{GetType().Name}, Count={Count}" )]
    public sealed class ExceptionHandlerCollection : System.Collections.Generic.LinkedList<ExceptionHandler>
    {
        /// <summary>
        /// The constructor is internal, so only code in this assembly can create a collection.
        /// </summary>
        internal ExceptionHandlerCollection() : base() { }

    }
}
