/*
 * Linked list of InstructionBlock items whose internal constructor limits creation to this
 * assembly, with debugger views showing count and elements.
 */
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel.Collections
{
    using PostSharp.Sdk.CodeModel.Helpers;
    using System.Diagnostics;
    using PostSharp.Sdk.Collections;
    [DebuggerTypeProxy(typeof(CollectionDebuggerTypeProxy))]
    [DebuggerDisplay("{GetType().Name}, Count={Count}")]
    public sealed class InstructionBlockCollection : LinkedList<InstructionBlock>
    {
        internal InstructionBlockCollection(): base()
        {
        }
    }
}
