/*
 * Extends the method wrapper with the async-method queries. Each call opens a measurement under
 * the "WindowsPdb.COM" source, named after the interface and method, then forwards to the wrapped
 * object. It returns that object's HRESULT and out values unchanged.
 * BenchmarkingSymUnmanagedMethod.Wrap creates one of these when the native method also implements
 * ISymUnmanagedAsyncMethod.
 */
using Microsoft.DiaSymReader;
using PostSharp.CoreBenchmark;

namespace PostSharp.Platform.WindowsPdb
{
    internal sealed class BenchmarkingSymUnmanagedAsyncMethod : BenchmarkingSymUnmanagedMethod, ISymUnmanagedAsyncMethod
    {
        /// <summary>
        /// The same inner object is stored in the base class as its ISymUnmanagedMethod, so the
        /// inherited members and these async members all forward to one COM object.
        /// </summary>
        public BenchmarkingSymUnmanagedAsyncMethod(ISymUnmanagedAsyncMethod inner) : base((ISymUnmanagedMethod)inner)
        {
        }

        /// <summary>
        /// The cast cannot fail for objects built by this constructor, because _inner was set from
        /// an ISymUnmanagedAsyncMethod.
        /// </summary>
        private ISymUnmanagedAsyncMethod InnerAsync => (ISymUnmanagedAsyncMethod)this._inner;

        public int IsAsyncMethod( out bool value )
        {
            using var _ = Instrumentation.DebugReader?.Measure("WindowsPdb.COM", "ISymUnmanagedAsyncMethod.IsAsyncMethod");

            return this.InnerAsync.IsAsyncMethod( out value );
        }

        public int GetKickoffMethod( out int methodToken )
        {
            using var _ = Instrumentation.DebugReader?.Measure("WindowsPdb.COM", "ISymUnmanagedAsyncMethod.GetKickoffMethod");

            return this.InnerAsync.GetKickoffMethod( out methodToken );
        }

        public int HasCatchHandlerILOffset( out bool value )
        {
            using var _ = Instrumentation.DebugReader?.Measure("WindowsPdb.COM", "ISymUnmanagedAsyncMethod.HasCatchHandlerILOffset");

            return this.InnerAsync.HasCatchHandlerILOffset( out value );
        }

        public int GetCatchHandlerILOffset( out int offset )
        {
            using var _ = Instrumentation.DebugReader?.Measure("WindowsPdb.COM", "ISymUnmanagedAsyncMethod.GetCatchHandlerILOffset");

            return this.InnerAsync.GetCatchHandlerILOffset( out offset );
        }

        public int GetAsyncStepInfoCount( out int count )
        {
            using var _ = Instrumentation.DebugReader?.Measure("WindowsPdb.COM", "ISymUnmanagedAsyncMethod.GetAsyncStepInfoCount");

            return this.InnerAsync.GetAsyncStepInfoCount( out count );
        }

        /// <summary>
        /// The inner object fills the caller's buffers directly; breakpointMethods holds plain int
        /// tokens, so nothing returned here needs wrapping.
        /// </summary>
        public int GetAsyncStepInfo( int bufferLength, out int count, int[] yieldOffsets, int[] breakpointOffsets, int[] breakpointMethods )
        {
            using var _ = Instrumentation.DebugReader?.Measure("WindowsPdb.COM", "ISymUnmanagedAsyncMethod.GetAsyncStepInfo");

            return this.InnerAsync.GetAsyncStepInfo( bufferLength, out count, yieldOffsets, breakpointOffsets, breakpointMethods );
        }
    }
}
