/*
 * Cookie held while a composite operation is paused; disposing it asks the recorder to resume that
 * operation, once per cookie.
 */
using PostSharp.Patterns.Recording.Operations;
using System;
using JetBrains.Annotations;
using PostSharp.Aspects.Serialization;
using PostSharp.Patterns.Contracts;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Recording
{
    internal struct PausedOperationCookie : IDisposable
    {
        private readonly Recorder recorder;
        private readonly CompositeOperation pausedOperation;
        private bool disposed;

        public PausedOperationCookie( [Required] Recorder recorder, CompositeOperation pausedOperation ) : this()
        {
            this.recorder = recorder;
            this.pausedOperation = pausedOperation;
        }

        public void Dispose()
        {
            // A second Dispose throws; as a struct, each copy keeps its own disposed flag.
            if ( this.disposed ) throw new ObjectDisposedException( this.ToString() );
            this.disposed = true;

            // With no paused operation, disposing only marks the cookie.
            if ( this.pausedOperation != null )
            {
                this.recorder.ResumeOperation( this.pausedOperation );
            }
        }
    }
}
