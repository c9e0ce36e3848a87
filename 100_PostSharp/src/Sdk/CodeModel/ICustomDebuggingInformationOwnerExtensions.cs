/*
 * Prepends a whole chain of debugging records to an owner's list.
 */
namespace PostSharp.Sdk.CodeModel
{
    public static class ICustomDebuggingInformationOwnerExtensions
    {
        public static void InsertCustomDebuggingInformation( this ICustomDebuggingInformationOwner owner,
                                                             CustomDebuggingInformation newNode )
        {
            if ( newNode != null )
            {
                // The old chain is hung off the new chain's tail before the head is replaced; null
                // input changes nothing.
                newNode.FindLast().Next = owner.CustomDebuggingInformation;
                owner.CustomDebuggingInformation = newNode;
            }
        }
    }
}
