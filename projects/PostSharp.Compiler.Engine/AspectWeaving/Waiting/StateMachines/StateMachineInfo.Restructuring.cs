using PostSharp.Reflection;
using PostSharp.Sdk.CodeWeaver;

namespace PostSharp.Sdk.Extensibility.Compilers
{
    // Written from its caller (MethodBodyTransformationPipeline.RestructureMoveNextMethodBody).
    public abstract partial class StateMachineInfo
    {
        /// <summary>
        /// Gives the restructurer of the <c>MoveNext</c> method of this compiler-generated state machine, by its kind: an
        /// iterator's, an async method's (with <paramref name="customAwaitersCount"/> branches for the awaiters of advices),
        /// an async iterator's.
        /// </summary>
        internal IMethodBodyRestructurer<IMoveNextBodyRestructureResult> CreateMoveNextMethodBodyRestructurer(
            int customAwaitersCount, AsyncMoveNextBodyRestructureOptions options )
        {
            switch ( this.Kind )
            {
                case StateMachineKind.Iterator:
                    return new IteratorMoveNextBodyRestructurer( this );

                case StateMachineKind.AsyncIterator:
                    return new AsyncIteratorMoveNextBodyRestructurer( this, customAwaitersCount, options );

                default:
                    return new AsyncMoveNextBodyRestructurer( this, customAwaitersCount, options );
            }
        }
    }
}
