/*
 * Gives the EventSource backend its own text formatting options type, adding no members.
 */
namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    public class EventSourceFormattingOptions : TextFormattingOptions
    {
        
    }
}
