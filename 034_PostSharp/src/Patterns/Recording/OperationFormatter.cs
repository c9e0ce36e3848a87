/*
 * Formats recorded operations through a chain of formatters: each one formats the operation's
 * descriptor or, on null, passes the operation to the next.
 */
using JetBrains.Annotations;
using PostSharp.Patterns.Recording.Operations;
using System;

namespace PostSharp.Patterns.Recording
{
    public abstract class OperationFormatter
    {
        private readonly OperationFormatter next;

        protected OperationFormatter( OperationFormatter next )
        {
            if ( next != null )
            {
                // Walks the chain past next; reaching next or this again means a loop, which would
                // make FormatOperation recurse without end.
                for ( var l = next.next; l != null; l = l.next )
                {
                    if ( l == next || l == this )
                    {
                        throw new ArgumentException( "The responsibility chain forms a cycle." );
                    }
                }

                this.next = next;
            }
        }

        public string FormatOperation( Operation operation )
        {
            var x = this.FormatOperationDescriptor( operation.OperationDescriptor );

            // Null means unhandled; with no next formatter, null is returned.
            if ( x == null && this.next != null )
            {
                return this.next.FormatOperation( operation );
            }

            return x;
        }

        protected abstract string FormatOperationDescriptor( IOperationDescriptor operation );
    }
}
