// Stands in for Microsoft.VisualStudio.Debugger.DkmWorkList and DkmCompletionRoutine of the IDE debugger's engine API
// (Concord, not served): the engine's list of asynchronous calls, which run when the list is executed. Only what the
// code uses.
using System;
using System.Collections.Generic;

namespace Microsoft.VisualStudio.Debugger
{
    public delegate void DkmCompletionRoutine<TResult>( TResult result );

    public partial class DkmWorkList
    {
        private readonly Queue<Action> items = new Queue<Action>();

        private DkmWorkList()
        {
        }

        public static DkmWorkList Create( DkmCompletionRoutine<DkmWorkListCompletionAsyncResult> completionRoutine ) => new DkmWorkList();

        public bool IsCanceled { get; private set; }

        internal void Add( Action item ) => this.items.Enqueue( item );

        public void Execute()
        {
            while ( !this.IsCanceled && this.items.Count > 0 )
            {
                this.items.Dequeue()();
            }
        }
    }

    public struct DkmWorkListCompletionAsyncResult
    {
    }
}
