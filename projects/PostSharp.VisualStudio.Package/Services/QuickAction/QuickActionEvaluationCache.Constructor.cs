using PostSharp.Aspects;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    // The only copy of the cache is the weaver's output of the class: its constructor takes the depth argument that
    // the weaver adds and calls the hook its [ReaderWriterSynchronized] aspect introduces. This gives the
    // constructor its callers use (`new QuickActionEvaluationCache( scopeName )`) and the hook, which has nothing to
    // do unwoven.
    public partial class QuickActionEvaluationCache
    {
        public QuickActionEvaluationCache( string cacheScopeName )
            : this( cacheScopeName, ConstructorDepth.Zero )
        {
        }

        private void OnInstanceConstructed()
        {
        }
    }
}
