/*
 * Answers sequence-point requests that arrive on the Visual Studio debugger's custom message
 * channel by reading a CLR module's symbols and replying with a serialized list. SendHigher
 * catches messages from the extension's own source id, sends the sequence-point request code to
 * ProcessGetMethodSequencePointsRequest, and passes every other message up the chain. The
 * processing method finds the runtime instance and module named by the request, asks the module's
 * symbol reader for the method, copies its sequence points into parallel arrays, resolves each
 * document path, and wraps the result in a response message.
 */
using PostSharp.VisualStudio.Debugging.Server;
using PostSharp.VisualStudio.Debugging.Server.Messaging;
using Microsoft.DiaSymReader;
using System;
using System.Linq;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Debugging.Client
{
    internal class SymbolsDebuggerService : BaseDebuggerService, IDkmCustomMessageCallbackReceiver
    {
        public DkmCustomMessage SendHigher( DkmCustomMessage customMessage )
        {
            if ( customMessage.SourceId == DebuggerExtension.SourceId )
            {
                try
                {
                    CustomMessageCode messageCode = (CustomMessageCode) customMessage.MessageCode;

                    if ( messageCode == CustomMessageCode.GetMethodSequencePointsRequest )
                    {
                        try
                        {
                            return this.ProcessGetMethodSequencePointsRequest( customMessage );
                        }
                        catch ( Exception e )
                        {
                            this.WriteLine( "Exception thrown when handling method sequence points request: {0}.", e.ToString() );
                            // A failed request gets a null reply instead of being forwarded; the
                            // exception is only logged.
                            return null;
                        }
                    }

                    return customMessage.SendHigher();
                }
                catch ( Exception e ) when ( !( e is OperationCanceledException ) )
                {
                    // Errors other than cancellation are reported, and the message is then still
                    // passed up the chain below; cancellation propagates.
                    ExceptionHandler.OnException( e );
                }
            }

            return customMessage.SendHigher();
        }

        private DkmCustomMessage ProcessGetMethodSequencePointsRequest( DkmCustomMessage requestMessage )
        {
            GetMethodSequencePointsRequest request = CustomMessageHelper.DeserializeParameter<GetMethodSequencePointsRequest>( requestMessage );
            // Single throws when no runtime instance or module matches, or when more than one
            // does, and that exception is logged by the handler in SendHigher.
            DkmClrRuntimeInstance runtimeInstance = requestMessage.Process.GetRuntimeInstances().Single( r => r.Id.InstanceId == request.RuntimeInstanceId );
            DkmClrModuleInstance dkmClrModuleInstance =
                (DkmClrModuleInstance) runtimeInstance.GetModuleInstances().Single( m => m is DkmClrModuleInstance m2 && m2.Mvid == request.ModuleMvid );
            ISymUnmanagedReader3 symReader = (ISymUnmanagedReader3) dkmClrModuleInstance.Module.GetSymbolInterface( typeof( ISymUnmanagedReader3 ).GUID );

            // A non-zero HRESULT means the method token has no symbol data or the lookup failed,
            // so no response is built.
            if ( symReader.GetMethod( request.MethodToken, out ISymUnmanagedMethod method ) != 0 )
                return null;

            int count;
            if ( method.GetSequencePointCount( out count ) != 0 )
                return null;

            // A method with no sequence points gets a null reply, not an empty list.
            if ( count <= 0 )
                return null;

            int[] offsets = new int[count];
            ISymUnmanagedDocument[] documents = new ISymUnmanagedDocument[count];
            int[] lines = new int[count];
            int[] endLines = new int[count];
            int[] columns = new int[count];
            int[] endColumns = new int[count];

            // The reader may report fewer points than were allocated, so the returned count bounds
            // the loop below.
            if ( method.GetSequencePoints( count, out count, offsets, documents, lines, columns, endLines, endColumns ) != 0 )
                return null;

            SequencePoint[] sequencePoints = new SequencePoint[count];
            char[] buffer = new char[256];

            for ( int i = 0; i < count; i++ )
            {
                string path = null;

                // Calling with a zero-sized buffer only asks for the needed length in characters.
                if ( documents[i].GetUrl( 0, out int length, null ) == 0 )
                {
                    // The buffer only grows and is reused across points: a 300-character path
                    // allocates 300 chars, and shorter paths after it reuse that buffer.
                    if ( length > buffer.Length )
                    {
                        buffer = new char[length];
                    }

                    if ( documents[i].GetUrl( buffer.Length, out length, buffer ) == 0 )
                    {
                        // The clamp keeps a reported length larger than the buffer from reading
                        // past its end.
                        length = Math.Min( length, buffer.Length );
                        // The reported length can include the terminating null, for example 11 for
                        // a 10-character path, which is trimmed to 10.
                        if ( length > 0 && buffer[length - 1] == '\0' )
                        {
                            length--;
                        }

                        // Interning lets the many points in one source file share a single path
                        // string; the path stays null when either GetUrl call fails.
                        path = string.Intern( new string( buffer, 0, length ) );
                    }
                }

                sequencePoints[i] = new SequencePoint(
                    offsets[i],
                    path,
                    lines[i],
                    columns[i],
                    endLines[i],
                    endColumns[i] );
            }

            // Send response.
            GetMethodSequencePointsResponse response = new GetMethodSequencePointsResponse( sequencePoints );

            // The reply reuses the request's connection, process and source id so it travels back
            // to the component that asked.
            return CustomMessageHelper.CreateSerializedMessage<GetMethodSequencePointsResponse>(
                   requestMessage.Connection,
                   requestMessage.Process,
                   requestMessage.SourceId,
                   (int) CustomMessageCode.GetMethodSequencePointsResponse,
                   response );
        }
    }
}
