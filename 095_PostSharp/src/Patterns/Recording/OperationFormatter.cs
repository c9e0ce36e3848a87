/*
 * Formats a recorded operation through a chain of responsibility. Each formatter tries its own
 * descriptor formatting, and when that returns null it passes the operation to the next formatter
 * in the chain.
 */
using System;
using PostSharp.Patterns.Recording.Operations;

namespace PostSharp.Patterns.Recording
{
  public abstract class OperationFormatter
  {
    readonly OperationFormatter next;

    protected OperationFormatter( OperationFormatter? next )
    {
      if ( next != null )
      {
        OperationFormatter? n = next.next;
        // Walks the chain after next and throws if next or this appears again, because a cycle
        // would make FormatOperation recurse endlessly.
        while ( n != null )
        {
          if ( n == next || n == this )
            throw new ArgumentException( "The responsibility chain forms a cycle." );
          n = n.next;
        }

        this.next = next;
      }
    }


    public string? FormatOperation( Operation operation )
    {
      var result = this.FormatOperationDescriptor( operation.OperationDescriptor );

      if (result == null && next != null )
        return next.FormatOperation(operation);
      else
        return result;
    }

      protected abstract string? FormatOperationDescriptor(IOperationDescriptor operation);
  }
}
