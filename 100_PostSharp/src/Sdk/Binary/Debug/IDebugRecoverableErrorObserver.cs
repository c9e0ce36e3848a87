/*
 * Receives recoverable debug-symbol errors as a composite format string with its arguments.
 */
namespace PostSharp.Sdk.Binary.Debug
{
    internal interface IDebugRecoverableErrorObserver
    {
        void OnRecoverableError( string format, params object[] args );
    }
}
