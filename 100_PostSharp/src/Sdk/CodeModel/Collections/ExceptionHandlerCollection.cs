using System.Collections.Generic;
using System.Diagnostics;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Collections
{
    using PostSharp.Sdk.CodeModel.Helpers;
    using PostSharp.Sdk.CodeModel;
    /// <summary>
    /// Collection of the exception handlers of a method body.
    /// </summary>
    /// <seealso cref="ExceptionHandler"/>
    [DebuggerTypeProxy(typeof(CollectionDebuggerTypeProxy))]
    [DebuggerDisplay("{GetType().Name}, Count={Count}")]
    public sealed class ExceptionHandlerCollection : LinkedList<ExceptionHandler>
    {
        /// <summary>
        /// Internal, so only this assembly creates instances; being a linked list, handlers keep
        /// the order in which they were added.
        /// </summary>
        internal ExceptionHandlerCollection() : base()
        {
        }
    }
}
