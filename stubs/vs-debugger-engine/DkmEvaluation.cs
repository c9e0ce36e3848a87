// Stands in for the evaluation types of the IDE debugger's engine API (Microsoft.VisualStudio.Debugger.Evaluation and
// .Evaluation.ClrCompilation; Concord, not served): a language, the context of an inspection, a query the expression
// compiler compiled for the CLR, which the engine runs when asked (its result is what the host, a test, gives it), and
// the component interface of a processor of such queries. Only what the code uses.
using System;
using System.Collections.ObjectModel;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Evaluation.ClrCompilation;

namespace Microsoft.VisualStudio.Debugger.Evaluation
{
    public partial class DkmLanguage
    {
        private DkmLanguage( string name, DkmCompilerId id )
        {
            this.Name = name;
            this.Id = id;
        }

        public static DkmLanguage Create( string name, DkmCompilerId id ) => new DkmLanguage( name, id );

        public string Name { get; }

        public DkmCompilerId Id { get; }
    }

    public readonly struct DkmCompilerId
    {
        public DkmCompilerId( Guid vendorId, Guid languageId )
        {
            this.VendorId = vendorId;
            this.LanguageId = languageId;
        }

        public Guid VendorId { get; }

        public Guid LanguageId { get; }
    }

    public static class DkmVendorId
    {
        public static readonly Guid Microsoft = new Guid( "994b45c4-e6e9-11d2-903f-00c04fa302a1" );
    }

    public static class DkmLanguageId
    {
        public static readonly Guid CSharp = new Guid( "3f5162f8-07c6-11d3-9053-00c04fa302a1" );
    }

    public partial class DkmInspectionContext
    {
        public DkmInspectionContext( DkmRuntimeInstance runtimeInstance )
        {
            this.RuntimeInstance = runtimeInstance;
        }

        public DkmRuntimeInstance RuntimeInstance { get; }
    }

    public partial class DkmILContext
    {
        public DkmILContext( DkmStackWalkFrame stackFrame )
        {
            this.StackFrame = stackFrame;
        }

        public DkmStackWalkFrame StackFrame { get; }
    }
}

namespace Microsoft.VisualStudio.Debugger.Evaluation.ClrCompilation
{
    public partial class DkmCompiledClrInspectionQuery
    {
        public DkmCompiledClrInspectionQuery( DkmExecuteClrInspectionQueryAsyncResult result )
        {
            this.Result = result;
        }

        public DkmExecuteClrInspectionQueryAsyncResult Result { get; }

        /// <summary>
        /// The work item ignores the inspection and IL contexts and the expression name and
        /// completes with the fixed Result given to the constructor, unlike the real query, which
        /// is evaluated in the given frame.
        /// </summary>
        public void Execute( DkmWorkList workList, DkmInspectionContext inspectionContext, DkmILContext ilContext, string expressionName,
                             DkmCompletionRoutine<DkmExecuteClrInspectionQueryAsyncResult> completionRoutine )
            => workList.Add( () => completionRoutine( this.Result ) );
    }

    public readonly struct DkmExecuteClrInspectionQueryAsyncResult
    {
        public DkmExecuteClrInspectionQueryAsyncResult( object result, int errorCode )
        {
            this.Result = result;
            this.ErrorCode = errorCode;
        }

        public object Result { get; }

        public int ErrorCode { get; }
    }

    public partial class DkmCompiledClrLocalsQuery
    {
        public DkmCompiledClrLocalsQuery( DkmGetLocalValuesAsyncResult result )
        {
            this.Result = result;
        }

        public DkmGetLocalValuesAsyncResult Result { get; }

        /// <summary>
        /// The index and count are ignored, so every call completes with the same Values array,
        /// unlike the real query, which returns the values of the requested range of locals.
        /// </summary>
        public void GetLocalValues( DkmWorkList workList, DkmInspectionContext inspectionContext, DkmILContext ilContext, int firstLocalIndex,
                                    int count, DkmCompletionRoutine<DkmGetLocalValuesAsyncResult> completionRoutine )
            => workList.Add( () => completionRoutine( this.Result ) );
    }

    public readonly struct DkmGetLocalValuesAsyncResult
    {
        public DkmGetLocalValuesAsyncResult( object[] values )
        {
            this.Values = values;
        }

        public object[] Values { get; }
    }
}

namespace Microsoft.VisualStudio.Debugger.Clr
{
    public partial class DkmClrAlias
    {
    }

    public partial class DkmClrRuntimeInstance
    {
        public ReadOnlyCollection<DkmClrAlias> Aliases { get; set; } = new ReadOnlyCollection<DkmClrAlias>( new DkmClrAlias[0] );

        public ReadOnlyCollection<DkmClrAlias> GetAliases( DkmInspectionContext inspectionContext ) => this.Aliases;
    }
}

namespace Microsoft.VisualStudio.Debugger.ComponentInterfaces
{
    public interface IDkmClrInspectionQueryProcessor
    {
        void Execute( DkmCompiledClrInspectionQuery compiledClrInspectionQuery, DkmWorkList workList, DkmInspectionContext inspectionContext,
                      DkmILContext ilContext, string expressionName, DkmCompletionRoutine<DkmExecuteClrInspectionQueryAsyncResult> completionRoutine );

        void GetLocalValues( DkmCompiledClrLocalsQuery compiledClrLocalsQuery, DkmWorkList workList, DkmInspectionContext inspectionContext,
                             DkmILContext ilContext, int firstLocalIndex, int count, DkmCompletionRoutine<DkmGetLocalValuesAsyncResult> completionRoutine );

        ReadOnlyCollection<DkmClrAlias> GetAliases( DkmClrRuntimeInstance clrRuntimeInstance, DkmInspectionContext inspectionContext );
    }
}
