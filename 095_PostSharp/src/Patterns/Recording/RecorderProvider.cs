using System;

namespace PostSharp.Patterns.Recording
{
    /// <summary>
    /// Base class for recorder providers.
    /// </summary>
    public abstract class RecorderProvider
    {
        readonly RecorderProvider next;


        /// <summary>
        /// Gets a <see cref="Recorder"/> for the specified object.
        /// </summary>
        /// <param name="obj">Advisable object.</param>
        /// <returns>An instance of <see cref="Recorder"/> or <c>null</c> if the object cannot be recorded.</returns>
        protected abstract Recorder GetRecorderCore( object obj );

        /// <summary>
        /// Initializes a new <see cref="RecorderProvider"/>.
        /// </summary>
        /// <param name="next">Next provider in the responsibility chain.</param>
        protected RecorderProvider( RecorderProvider next )
        {
            if ( next != null )
            {
                // Ensure that there is no cycle in the chain.
                RecorderProvider item = next.next;
                while ( item != null )
                {
                    if ( item == next || item == this )
                    {
                        throw new ArgumentException( "The responsibility chain forms a cycle." );
                    }

                    item = item.next;
                }

                this.next = next;
            }
        }

        public Recorder GetRecorder( object obj )
        {
            Recorder recorder = this.GetRecorderCore( obj );

            if ( recorder == null && this.next != null )
            {
                return this.next.GetRecorder( obj );
            }
            else
            {
                return recorder;
            }
        }
    }
}
