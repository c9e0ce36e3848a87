/*
 * Copies or serializes objects with DataContractSerializer for tests, taking read access first on
 * objects that expose IThreadAware so that they are written while access is held.
 * GetDataContractDeserialized writes to memory and reads back a new instance.
 * SerializeDataContract only writes and discards the output.
 */
using System.IO;
using System.Runtime.Serialization;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Patterns.Common.Tests
{
    public static class SerializationHelpers
    {
        public static T GetDataContractDeserialized<T>( T obj )
        {
            var serializer = new DataContractSerializer( typeof(T) );

            ConcurrentAccessToken token = new ConcurrentAccessToken();
            T result;
            try
            {
                IThreadAware threadAwareObject = obj.QueryInterface<IThreadAware>();
                // Objects without IThreadAware are serialized without acquiring access.
                threadAwareObject?.AcquireAccess( ObjectAccessLevel.Read, ref token );

                using ( MemoryStream memory = new MemoryStream() )
                {
                    serializer.WriteObject( memory, obj );
                    // Rewinds the stream so that ReadObject starts at the first byte just written.
                    memory.Position = 0;

                    result = (T) serializer.ReadObject( memory );
                }
            }
            finally
            {
                token.Complete();
            }

            return result;
        }

        public static void SerializeDataContract<T>( T obj, bool acquireAccess = false )
        {
            ConcurrentAccessToken token = default(ConcurrentAccessToken);

            try
            {
                if ( acquireAccess )
                {
                    IThreadAware threadAwareObject = obj.QueryInterface<IThreadAware>( true );
                    threadAwareObject.AcquireAccess( ObjectAccessLevel.Read, ref token );
                }

                var serializer = new DataContractSerializer( typeof(T) );
                using ( var memory = new MemoryStream() )
                {
                    serializer.WriteObject( memory, obj );
                }
            }
            catch ( System.Reflection.TargetInvocationException e )
            {
                // Rethrows the wrapped exception so that callers see the exception raised inside
                // the invoked member.
                throw e.InnerException;
            }
            finally
            {
                // Completes the token only when access was requested, matching the acquire branch;
                // otherwise the token stays default.
                if ( acquireAccess )
                    token.Complete();
            }
        }
    }
}
