using PostSharp.Serialization;
using System;
using System.Linq;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// The <b>Audit</b> profile alters the <see cref="LoggingProfile"/> in order to capture missing
    /// log records.
    /// </summary>
    [Serializer( typeof(Serializer) )]
    public class AuditProfile : LoggingProfile
    {
        /// <summary>
        /// Excluded from serialization, so a deserialized profile starts with no backend and
        /// creates one on first use.
        /// </summary>
        [PNonSerialized]
        private Backends.Audit.AuditBackend backend;

        /// <summary>
        /// Applies this profile the default logging backend, that is the Audit backend.
        /// </summary>
        public override void SetDefaultBackend()
        {
            // The backend is created lazily and reused, so repeated calls keep routing records to
            // the same Audit backend.
            if ( this.backend == null )
            {
                this.backend = new Backends.Audit.AuditBackend();
            }

            // The second argument is passed as false on every call, including the first.
            this.SetBackend( this.backend, false );
        }

        /// <summary>
        /// Initializes a new <see cref="AuditProfile"/> instance.
        /// </summary>
        public AuditProfile()
        {
        }

        /// <summary>
        /// Initializes a new <see cref="AuditProfile"/> instance from a portable formatter context.
        /// </summary>
        protected AuditProfile( PortableFormatterConstructorContext context )
            : base( context )
        {
        }


        /// <summary>
        /// The serializer of the <see cref="AuditProfile"/> argument.
        /// </summary>
        public new class Serializer : LoggingProfile.Serializer
        {
            /// <inherit />
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                // The base serializer writes all inherited profile state; this type adds no
                // serialized fields of its own.
                base.SerializeObject( obj, constructorArguments, initializationArguments );
                AuditProfile profile = (AuditProfile) obj;


            }

            /// <inherit />
            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                base.DeserializeFields( obj, initializationArguments );
                AuditProfile profile = (AuditProfile) obj;


            }

            /// <inherit />
            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                // A null context selects the formatter constructor; fields are filled in
                // afterwards by DeserializeFields.
                return new AuditProfile( (PortableFormatterConstructorContext) null );
            }
        }
    }
}
