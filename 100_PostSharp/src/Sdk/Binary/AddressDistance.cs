/*
 * Classifies an address distance as Near, Far or Undeterminate.
 */
namespace PostSharp.Sdk.Binary
{
    internal enum AddressDistance { Near, Far, Undeterminate }
}
