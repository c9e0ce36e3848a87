/*
 * Packs values for the debugger's message transport and round-trips objects through
 * BinaryFormatter byte arrays. CreateSerializedMessage reads the connection's flags to choose the
 * payload. If the connection needs a byte-array serializer, it sends the serialized bytes;
 * otherwise it passes the object itself. Serialize and Deserialize are symmetric, so bytes from
 * Serialize<T> come back through Deserialize<T> with the same T.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.DefaultPort;

namespace PostSharp.VisualStudio.Debugging.Server
{
    public class DkmUtilities
    {
        public static DkmCustomMessage CreateSerializedMessage<T>(DkmTransportConnection connection, DkmProcess process, Guid sourceId, int messageCode, T message)
        {
            // A nonzero result means the NeedsByteArraySerializer bit is set.
            if ((connection.Flags & DkmTransportConnectionFlags.NeedsByteArraySerializer) != 0)
            {
                var formatter = new BinaryFormatter();
                using (var stream = new MemoryStream())
                {
                    formatter.Serialize(stream, message);

                    // ToArray copies the whole stream, whatever the current position after
                    // writing.
                    return DkmCustomMessage.Create(connection, process, sourceId, messageCode, stream.ToArray(), null);
                }
            }
            else
            {
                return DkmCustomMessage.Create(connection, process, sourceId, messageCode, message, null);
            }
        }

        public static byte[] Serialize<T>(T message)
        {
            IFormatter formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, message);
                return stream.ToArray();
            }
        }

        public static T Deserialize<T>(byte[] message)
        {
            IFormatter formatter = new BinaryFormatter();
            using (var stream = new MemoryStream(message))
            {
                // Throws InvalidCastException if the stored object is not a T.
                return (T) formatter.Deserialize(stream);
            }
        }
    }
}
