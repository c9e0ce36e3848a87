/*
 * Base for debugging records chained as a singly linked list through Next; FindLast walks that
 * chain to its tail.
 */
namespace PostSharp.Sdk.CodeModel
{
    public abstract class CustomDebuggingInformation
    {
        public CustomDebuggingInformation Next { get; internal set; }

        internal CustomDebuggingInformation FindLast()
        {
            var next = this;

            while ( next.Next != null )
            {
                next = next.Next;
            }

            return next;
        }
    }
}
