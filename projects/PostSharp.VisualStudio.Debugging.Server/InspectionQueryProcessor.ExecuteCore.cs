using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Evaluation.ClrCompilation;

namespace PostSharp.VisualStudio.Debugging.Server
{
    // The piece of 093's partial InspectionQueryProcessor that no part holds, written from its caller: it runs the query
    // that the expression compiler compiled, as the engine would without the extension. Flagging the debuggee while the
    // query runs (the class comment's "IsInInspectionQuery", with debugger interop enabled) names a member that no part
    // of the runtime library's PostSharpDebuggerInterop declares, so it is not done.
    public partial class InspectionQueryProcessor
    {
        private void ExecuteCore( DkmCompiledClrInspectionQuery compiledClrInspectionQuery, DkmWorkList workList, DkmInspectionContext inspectionContext,
                                  DkmILContext iLContext, string expressionName, DkmCompletionRoutine<DkmExecuteClrInspectionQueryAsyncResult> completionRoutine )
        {
            compiledClrInspectionQuery.Execute( workList, inspectionContext, iLContext, expressionName, completionRoutine );
        }
    }
}
