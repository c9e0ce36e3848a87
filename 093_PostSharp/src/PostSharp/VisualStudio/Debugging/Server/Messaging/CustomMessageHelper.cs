/*
 * Packs typed payloads into debugger custom messages as binary-formatted bytes and reads them
 * back. The sender calls CreateSerializedMessage, which puts the bytes in the message's first
 * parameter. The receiver calls DeserializeParameter, which passes them through a formatter whose
 * binder limits which types it will resolve. The two structs are payloads carried this way.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.DefaultPort;
using PostSharp.VisualStudio.Debugging.Server.DkmWrappers;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace PostSharp.VisualStudio.Debugging.Server.Messaging
{
    public static class CustomMessageHelper
    {
        /// <summary>
        /// The bytes go into the first message parameter and null into the second.
        /// DeserializeParameter reads that same slot, so both sides must use the same T for a given
        /// messageCode.
        /// </summary>
        public static DkmCustomMessage CreateSerializedMessage<T>( DkmTransportConnection connection, DkmProcess process, Guid sourceId, int messageCode, T parameter )
        {
            IFormatter serializer = new BinaryFormatter();

            using ( var stream = new MemoryStream() )
            {
                serializer.Serialize( stream, parameter );

                return DkmCustomMessage.Create( connection, process, sourceId, messageCode, stream.ToArray(), null );
            }
        }

        public static T DeserializeParameter<T>( this DkmCustomMessage message)
        {
            // When the message or its first parameter is null, this returns default(T): null for a
            // reference type, zeroed fields for a struct. A non-null parameter that is not a byte
            // array makes the cast below throw InvalidCastException.
            if (message?.Parameter1 == null)
            {
                return default;
            }
            return Deserialize<T>( (byte[]) message.Parameter1 );
        }

        private static byte[] Serialize<T>( T message )
        {
            IFormatter serializer = new BinaryFormatter();

            using ( var stream = new MemoryStream() )
            {
                serializer.Serialize( stream, message );

                return stream.ToArray();
            }
        }

        private static T Deserialize<T>( byte[] message )
        {
            IFormatter serializer = new BinaryFormatter();
            // With the binder assigned, every type name in the stream goes through BindToType,
            // which throws for any name outside its rules.
            serializer.Binder = CustomSerializationBinder.Instance;

            using ( var stream = new MemoryStream( message ) )
            {
                return (T) serializer.Deserialize( stream );
            }
        }

        class CustomSerializationBinder : SerializationBinder
        {
            /// <summary>
            /// This is the full display name, including version, culture and public key token. The
            /// prefix check below therefore matches only that exact identity.
            /// </summary>
            private static readonly string thisAssemblyName = typeof(CustomMessageHelper).Assembly.FullName;

            private CustomSerializationBinder()
            {   
            }

            public static readonly CustomSerializationBinder Instance = new CustomSerializationBinder();

            /// <summary>
            /// For example, System.Guid from Guid's own assembly resolves to Guid. A type from this
            /// assembly is looked up by name there, giving null if absent. Any other pair throws.
            /// </summary>
            public override Type BindToType( string assemblyName, string typeName )
            {
                if (assemblyName.StartsWith(thisAssemblyName))
                { 
                    return typeof(CustomMessageHelper).Assembly.GetType(typeName);
                }
                else if (typeName == typeof(Guid).FullName && assemblyName == typeof(Guid).Assembly.FullName)
                {
                    return typeof(Guid);
                }
                else
                {
                    throw new SerializationException( $"Type '{typeName}' from assembly '{assemblyName}' cannot be deserialized." );
                }
            }
        }
    }


    /// <summary>
    /// ModuleMvid is a Guid, which the binder admits as its one exception outside this assembly.
    /// The fields are readonly, so they are set only through the constructor.
    /// </summary>
    [Serializable]
    public struct GetMethodSequencePointsRequest
    {
        public readonly ulong RuntimeInstanceId;
        public readonly int AppDomainId;
        public readonly Guid ModuleMvid;
        public readonly ulong ModuleBaseAddress;
        public readonly int MethodToken;

        public GetMethodSequencePointsRequest(
            ulong runtimeInstanceId, 
            int appDomainId, 
            Guid moduleMvid, 
            ulong moduleBaseAddress, 
            int methodToken )
        {
            this.RuntimeInstanceId = runtimeInstanceId;
            this.AppDomainId = appDomainId;
            this.ModuleMvid = moduleMvid;
            this.ModuleBaseAddress = moduleBaseAddress;
            this.MethodToken = methodToken;
        }
    }

    [Serializable]
    public struct GetMethodSequencePointsResponse
    {
        /// <summary>
        /// Every element's type must also be serializable and resolvable by the binder when the
        /// payload is read.
        /// </summary>
        public readonly SequencePoint[] SequencePoints;

        public GetMethodSequencePointsResponse( SequencePoint[] sequencePoints )
        {
            this.SequencePoints = sequencePoints;
        }
    }
}
